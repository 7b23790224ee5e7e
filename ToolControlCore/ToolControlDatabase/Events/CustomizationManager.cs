using System;
using System.Collections.Generic;
using System.Data.Common;
using Common;
using Common.Timers;
using ToolControlDatabase.Getters;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase
{
    /// <summary>
    /// A program that reaches the database with a connection string of its own settings.
    /// </summary>
    public interface IDbConnectionStringProvider
    {
        DbConnectionStringBuilder DbConnectionString { get; }
    }

    /// <summary>
    /// The stored customizations (layouts, filters) a program offers. In AutoModeDatabase they are
    /// read from the database at once and again every refresh interval; in Manual only on Refresh.
    /// </summary>
    public class CustomizationManager : IDisposable
    {
        public enum RefreshOptions
        {
            Manual,
            AutoModeDatabase,
        }

        private const int REFRESH_INTERVAL_MILLISECONDS = 5 * 60 * 1000;

        private readonly IDbConnectionStringProvider mOwner;
        private readonly object mLock = new object();
        private OneShotTimer mTimer;
        private List<WcfCustomization> mCustomizations = new List<WcfCustomization>();

        public CustomizationManager(IDbConnectionStringProvider owner, RefreshOptions options)
        {
            mOwner = owner;
            if (options == RefreshOptions.AutoModeDatabase)
            {
                mTimer = new OneShotTimer(OnTimer, REFRESH_INTERVAL_MILLISECONDS);
                mTimer.Start(1);
            }
        }

        public List<WcfCustomization> Customizations
        {
            get
            {
                lock (mLock)
                {
                    return new List<WcfCustomization>(mCustomizations);
                }
            }
        }

        /// <summary>
        /// Raised after the customizations were read again.
        /// </summary>
        public event EventHandler Refreshed;

        /// <summary>
        /// Reads the customizations; when the database cannot be reached (not set up yet) the ones
        /// read before are kept and the failure is logged.
        /// </summary>
        public bool Refresh()
        {
            try
            {
                List<WcfCustomization> customizations;
                using (var connection = DalFactory.GetDbConnection(mOwner.DbConnectionString))
                {
                    connection.Open();
                    customizations = new WcfCustomizationGetter(connection).GetAll();
                }
                lock (mLock)
                {
                    mCustomizations = customizations;
                }
                Refreshed?.Invoke(this, EventArgs.Empty);
                return true;
            }
            catch (Exception e)
            {
                Log.Write(Log.Type.Warning, $"Customizations not refreshed: {e.Message}");
                return false;
            }
        }

        private void OnTimer()
        {
            Refresh();
            lock (mLock)
            {
                mTimer?.Start(REFRESH_INTERVAL_MILLISECONDS);
            }
        }

        public void Dispose()
        {
            lock (mLock)
            {
                mTimer?.Dispose();
                mTimer = null;
            }
        }
    }
}
