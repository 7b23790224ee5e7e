/*
 * View model for the service configuration info screen. It reads, starts and stops the Windows
 * service through ServiceController and shows the result as a bindable status string. It also puts
 * a one-time confirmation dialog in front of two HTTPS preference switches. The three commands
 * write the status they get back into ServiceStatus, which raises change notification. The switch
 * properties read and write Manager.Preferences directly, and PreferencesChanged re-raises
 * notification for them when the matching preference changes.
 */
using System;
using System.Windows;
using ToolControlGUI;
using System.Windows.Input;
using ToolControlSystem;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.SelectorButtons;
using System.ServiceProcess;
using ToolControlSystem.Enums;

namespace Service_Config.UserControls;

public class InfoVM : Common.NotifyPropertyChangedBase, IServiceConfigDetailsVM
{
    public const string SERVICE_DISPLAY_NAME = @"Tool Control System Service";
    #region Constructor

    public InfoVM(IServiceConfigScreenManager mgr)
    {
        Manager = mgr;
        
        // Seeding the flag from the saved preference means an HTTPS service that is already
        // enabled never shows the warning on this instance.
        mHttpsWarningAlreadyAccepted = Manager.Preferences.IsHttpsServiceEnabled;

        // The status is read once here and changes only after a command runs, not when the service
        // changes outside this screen.
        ServiceStatus = RefreshServiceStatus().ToString();

        StartServiceCommand = new AdvancedCommand(mgr.ErrorHandlerFactory, ConditionLocations.UiInfo_StartService, HandlerType.Warning)
        {
            CanExecuteDelegate = x => true,
            ExecuteDelegate = x => ServiceStatus = SetServiceState(SERVICE_DISPLAY_NAME, true, Manager).ToString()
        };

        StopServiceCommand = new AdvancedCommand(mgr.ErrorHandlerFactory, ConditionLocations.UiInfo_StopService, HandlerType.Warning)
        {
            CanExecuteDelegate = x => true,
            ExecuteDelegate = x => ServiceStatus = SetServiceState(SERVICE_DISPLAY_NAME, false, Manager).ToString()
        };

        RefreshServiceStatusCommand = new AdvancedCommand(mgr.ErrorHandlerFactory, ConditionLocations.UiInfo_RefreshServiceStatus, HandlerType.Warning)
        {
            CanExecuteDelegate = x => true,
            ExecuteDelegate = x => ServiceStatus = RefreshServiceStatus().ToString()
        };
    }

    #endregion

    #region Event Intercepts

    private bool mHttpsWarningAlreadyAccepted;
    public bool IsHttpsServiceEnabledIntercept
    {
        get
        {
            return Manager.Preferences?.IsHttpsServiceEnabled ?? false;
        }
        set
        {
            // The warning appears only when switching from off to on without a prior acceptance.
            // Turning the switch off, or any change after acceptance, writes straight through.
            // Example: with the switch off and no acceptance, setting true launches the dialog and
            // leaves the preference false until OK is clicked.
            if (mHttpsWarningAlreadyAccepted || Manager.Preferences.IsHttpsServiceEnabled)
            {
                Manager.Preferences.IsHttpsServiceEnabled = value;
                return;
            }

            // Cancelling leaves the preference unchanged. The acceptance flag is set only on OK,
            // so later toggles skip the dialog.
            new DialogOverlayVM(LocalizedText.GUIStrings.EnableHttpsServiceWarning, Manager, clickedOkay =>
            {
                if (clickedOkay)
                {
                    mHttpsWarningAlreadyAccepted = true;
                    Manager.Preferences.IsHttpsServiceEnabled = true;
                }
            }).Launch();
        }
    }

    private bool mApiHttpsWarningAlreadyAccepted;
    public bool IsApiHttpsEnabledIntercept
    {
        get
        {
            return Manager.Preferences?.IsApiHttpsEnabled ?? false;
        }
        set
        {
            // This uses the same gate as the HTTPS service switch but its own acceptance flag, so
            // accepting one warning does not skip the other.
            if (mApiHttpsWarningAlreadyAccepted || Manager.Preferences.IsApiHttpsEnabled)
            {
                Manager.Preferences.IsApiHttpsEnabled = value;
                return;
            }

            new DialogOverlayVM(LocalizedText.GUIStrings.EnableHttpsServiceWarning, Manager, clickedOkay =>
            {
                if (clickedOkay)
                {
                    mApiHttpsWarningAlreadyAccepted = true;
                    Manager.Preferences.IsApiHttpsEnabled = true;
                }
            }).Launch();
        }
    }

    #endregion

    #region Properties

    public ICommand StartServiceCommand { get; }
    public ICommand StopServiceCommand { get; }
    public ICommand RefreshServiceStatusCommand { get; }
    public static ServiceControllerStatus RefreshServiceStatus()
    {
        // Reading Status on a service name that does not exist throws, and this method does not
        // catch that.
        using var sc = new System.ServiceProcess.ServiceController(SERVICE_DISPLAY_NAME);
        var result = sc.Status;
        Common.Log.Write("Tool Control System Service ServiceStatus: " + result.ToString());
        return result;
    }

    public static bool IsToolControlServiceRunning()
    {
        using var sc = new System.ServiceProcess.ServiceController(SERVICE_DISPLAY_NAME);
        return sc.Status == ServiceControllerStatus.Running;
    }

    /// <summary>
    /// Sends start or stop only when the service is not already in the target state, then blocks
    /// the calling thread for up to 12 seconds waiting for that state.
    /// </summary>
    public static ServiceControllerStatus SetServiceState(string serviceName, bool isStart, IDisplayManagerInfo info)
    {
        Common.Log.Write("User input: " + (isStart ? "start" : "stop") + " " + serviceName);
        try
        {
            using var sc = new System.ServiceProcess.ServiceController(serviceName);

            ServiceControllerStatus desiredStatus;
            if (isStart)
            {
                desiredStatus = ServiceControllerStatus.Running;
                if (sc.Status != desiredStatus)
                    sc.Start();
            }
            else
            {
                desiredStatus = ServiceControllerStatus.Stopped;
                if (sc.Status != desiredStatus)
                    sc.Stop();
            }

            // If the target state is not reached in time, WaitForStatus throws a timeout
            // exception, which falls into the catch below.
            sc.WaitForStatus(desiredStatus, TimeSpan.FromSeconds(12));
            var result = sc.Status;
            Common.Log.Write($"{serviceName} ServiceStatus: {result}");
            return result;
        }
        catch(Exception ex)
        {
            // Any failure, including a timeout, is logged and shown as an error overlay. It is
            // then reported as Stopped, whatever the real state is and whether a start was
            // requested.
            Common.Log.Write(ex.Message);
            new MessageOverlayVM(LocalizedText.GUIStrings.Error, info).Launch();
            return ServiceControllerStatus.Stopped;
        }
    }

    public IServiceConfigScreenManager Manager { get; }

    private string mServiceStatus;
    public string ServiceStatus
    {
        get { return mServiceStatus; }
        set
        {
            mServiceStatus = value;
            OnPropertyChanged(nameof(ServiceStatus));
        }
    }

    private bool mIsChanged = false;
    public bool IsChanged
    {
        get
        {
            return mIsChanged;
        }
        set
        {
            // Notification fires only on an actual change, unlike ServiceStatus, which notifies on
            // every set.
            if (mIsChanged != value)
            {
                mIsChanged = value;
                OnPropertyChanged(nameof(IsChanged));
            }
        }
    }

    /// <summary>
    /// Returns a fixed literal rather than reading assembly metadata.
    /// </summary>
    public string SoftwareVersion
    {
        get
        {
            return "9.6.6.0508";
        }
    }

    #endregion

    public void PreferencesChanged(string propertyName)
    {
        // A null property name is treated as every property having changed, so both switches
        // refresh.
        if(propertyName == null || propertyName == nameof(Preferences.IsHttpsServiceEnabled))
        {
            OnPropertyChanged(nameof(IsHttpsServiceEnabledIntercept));
        }
        if (propertyName == null || propertyName == nameof(Preferences.IsApiHttpsEnabled))
        {
            OnPropertyChanged(nameof(IsApiHttpsEnabledIntercept));
        }
    }
}
