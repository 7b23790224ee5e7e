/*
 * Hands a device's parameter list, with its serial number, to a device parameters file manager on
 * the log's database connection. Validate always returns an empty list, GetPreviousInfo an empty
 * string, and the Callbacks list is never filled here.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using ToolControlDatabase.ChangeLogging;
using ToolControlService.CallbackUpdates;
using ToolControlService.FileManagement;
using ToolControlSystem;
using ToolControlSystem.Wcf;




namespace ToolControlService.UpdateManagers
{



    /// <summary>
    /// Specialized service updater class for device parameter updatees.
    /// Performs updates by delegating to a device parameters file manager.
    /// </summary>
    public class DeviceParametersServiceUpdater : IServiceUpdateManager
    {

        public List<ICallbackUpdate> Callbacks { get; } = new List<ICallbackUpdate>();

        private readonly List<WcfParameter> mUpdate;

        private readonly string mSerialNumber;

        public DeviceParametersServiceUpdater( List<WcfParameter> update, string serialNumber )
        {
            mUpdate = update;
            mSerialNumber = serialNumber;
        }

        public bool AlwaysWriteLogs { get { return true; } }

        public void ManageUpdate( LogInfo logInfo, Microsoft.Practices.Composite.Events.IEventAggregator eventAggregator = null )
        {
            // A new file manager is built per call and receives the whole list in one call; the
            // event aggregator is not passed on.
            new DeviceParametersFileMgr( logInfo.DbConnection ).UpdateForDevice( mUpdate, mSerialNumber );
        }

        public string GetUpdateType()
        {
            return "DeviceParametersServiceUpdater";
        }

        public string GetUpdateInfo()
        {
            // Each parameter's log text joined by commas: two parameters logging "A" and "B" give
            // "A,B", and an empty list gives an empty string.
            return string.Join( ",", mUpdate.Select( u => u.LogInfo() ) );
        }

        public string GetPreviousInfo()
        {
            return String.Empty;
        }

        public List<ValidationError> Validate( LogInfo logInfo )
        {
            return new List<ValidationError>();
        }

        public virtual bool GeneratesDevicePendingUpdates
        {
            get { return false; }
        }
    }
}
