/*
 * Applies a device's drawer data to the service by handing it, with the device serial number, to a
 * drawer data file manager on the log's database connection. Validation and previous info add
 * nothing: Validate always returns an empty list and GetPreviousInfo an empty string.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;

using Microsoft.Practices.Composite.Events;

using ToolControlDatabase.ChangeLogging;
using ToolControlService.CallbackUpdates;
using ToolControlService.FileManagement;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;




namespace ToolControlService.UpdateManagers
{



    /// <summary>
    /// Specialized service updater class for device drawer pocket sig updatees.
    /// Performs updates by delegating to a drawer data file manager.
    /// </summary>
    public class DeviceDrawerDataServiceUpdater : IServiceUpdateManager
    {

        /// <summary>
        /// Nothing in this type adds to the list, so it stays empty after ManageUpdate.
        /// </summary>
        public List<ICallbackUpdate> Callbacks { get; } = new List<ICallbackUpdate>();

        private readonly WcfDrawerData mUpdate;

        private readonly string mSerialNumber;

        public DeviceDrawerDataServiceUpdater( WcfDrawerData update, string serialNumber )
        {
            mUpdate = update;
            mSerialNumber = serialNumber;
        }

        public bool AlwaysWriteLogs { get { return true; } }

        public void ManageUpdate( LogInfo logInfo, IEventAggregator eventAggregator = null )
        {
            // A new file manager is built on each call, so nothing is kept between updates; the
            // event aggregator is not passed on.
            new DrawerDataFileMgr(logInfo.DbConnection).UpdateForDevice(mUpdate, mSerialNumber);
        }

        public string GetUpdateType()
        {
            return "PocketSignatureServiceUpdater";
        }

        public string GetUpdateInfo()
        {
            // The log text comes from the drawer data itself, so it describes only the new state.
            return mUpdate.LogInfo();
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
