/*
 * Shows the Windows Time service's state as text and offers commands to start it, stop it and read
 * it again. The status comes from a service controller at construction and on refresh, and from
 * the value InfoVM.SetServiceState returns after a start or stop. The page has no preferences and
 * never sets IsChanged itself, so it only holds what the screen manager writes.
 */
using System;
using System.ServiceProcess;
using System.Windows.Input;
using Common;
using ToolControlGUI.Shared;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace Service_Config.UserControls
{
    /// <summary>
    /// View model for the time page. The service reports its clock to devices, so this page
    /// shows, starts and stops the Windows Time service that keeps this computer's clock right.
    /// </summary>
    public class TimeSyncVM : NotifyPropertyChangedBase, IServiceConfigDetailsVM
    {
        /// <summary>
        /// The Windows service name given to ServiceController and to InfoVM.SetServiceState; it
        /// also starts the warning logged when the status cannot be read.
        /// </summary>
        public const string TIME_SERVICE_NAME = "W32Time";
        private string mServiceStatus;

        public TimeSyncVM(IServiceConfigScreenManager mgr)
        {
            Manager = mgr;
            // Read before the commands are built so the page shows a status from the start; a
            // missing service gives the error text here, not an exception from the constructor.
            RefreshServiceStatus();

            // Each command gets the manager's error handler factory, its own ConditionLocations
            // value and the warning handler type; start and stop display the state SetServiceState
            // returns, as text.
            StartServiceCommand = new AdvancedCommand(mgr.ErrorHandlerFactory, ConditionLocations.UiInfo_StartService, HandlerType.Warning)
            {
                ExecuteDelegate = x => ServiceStatus = InfoVM.SetServiceState(TIME_SERVICE_NAME, true, Manager).ToString()
            };
            StopServiceCommand = new AdvancedCommand(mgr.ErrorHandlerFactory, ConditionLocations.UiInfo_StopService, HandlerType.Warning)
            {
                ExecuteDelegate = x => ServiceStatus = InfoVM.SetServiceState(TIME_SERVICE_NAME, false, Manager).ToString()
            };
            RefreshServiceStatusCommand = new AdvancedCommand(mgr.ErrorHandlerFactory, ConditionLocations.UiInfo_RefreshServiceStatus, HandlerType.Warning)
            {
                ExecuteDelegate = x => RefreshServiceStatus()
            };
        }

        public IServiceConfigScreenManager Manager { get; }
        public ICommand StartServiceCommand { get; }
        public ICommand StopServiceCommand { get; }
        public ICommand RefreshServiceStatusCommand { get; }

        /// <summary>
        /// Raises PropertyChanged on every set, even when the text is the same, so each refresh
        /// notifies bindings.
        /// </summary>
        public string ServiceStatus
        {
            get => mServiceStatus;
            set
            {
                mServiceStatus = value;
                OnPropertyChanged(nameof(ServiceStatus));
            }
        }

        public bool IsChanged { get; set; }

        /// <summary>
        /// Empty because nothing on this page depends on ServicePreferences.
        /// </summary>
        public void PreferencesChanged(string propertyName) { }

        /// <summary>
        /// A time service that is missing or cannot be read shows as an error.
        /// </summary>
        private void RefreshServiceStatus()
        {
            try
            {
                // A new controller is made for each read, so the status is fetched fresh rather
                // than taken from an earlier controller's cached value.
                ServiceStatus = new ServiceController(TIME_SERVICE_NAME).Status.ToString();
            }
            catch (Exception e) when (e is InvalidOperationException || e is PlatformNotSupportedException)
            {
                // Only these two exception types become the error text; ServiceController raises
                // InvalidOperationException for a service that does not exist, and any other
                // exception still reaches the caller.
                Log.Write(Log.Type.Warning, $"{TIME_SERVICE_NAME}: {e.Message}");
                ServiceStatus = GUIStrings.Error;
            }
        }
    }
}
