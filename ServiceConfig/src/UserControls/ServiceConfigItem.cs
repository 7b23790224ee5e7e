/*
 * Represents a named entry in the service configuration screen whose details view model is built
 * from the supplied factory the first time DetailsControlVM is read and then reused. IsActive
 * reports whether that first read has happened.
 */
using System;
using Common;
using ToolControlSystem.Interfaces;

namespace Service_Config.UserControls
{
    public class ServiceConfigItem : NotifyPropertyChangedBase, IScreenObject
    {
        public ServiceConfigItem(string name, Func<IServiceConfigDetailsVM> detailsVM)
        {
            DisplayName = name;
            mConstructor = detailsVM;
        }

        /// <summary>
        /// Fixed Id
        /// </summary>
        public int Id { get; } = -2;

        public string DisplayName { get; }
        public IServiceConfigDetailsVM DetailsControlVM
        {
            get
            {
                if (mDetailsControlVM == null)
                {
                    // The factory runs only while no instance is cached, so later reads return the
                    // same view model and its state.
                    mDetailsControlVM = mConstructor();
                }

                return mDetailsControlVM;
            }
        }
        private IServiceConfigDetailsVM mDetailsControlVM;
        private Func<IServiceConfigDetailsVM> mConstructor;

        /// <summary>
        /// Whether has been activated
        /// </summary>
        public bool IsActive => mDetailsControlVM != null;
    }
}
