/*
 * Passes a list of pocket signatures for one device serial number to PocketSignatureFileMgr. It
 * implements IServiceUpdateManager directly rather than through AbstractServiceUpdater, so it has
 * no validation, no previous info and no pending updates.
 */
using System.Collections.Generic;
using ToolControlDatabase.ChangeLogging;
using ToolControlService.CallbackUpdates;
using ToolControlService.FileManagement;
using ToolControlSystem;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Microsoft.Practices.Composite.Events;

namespace ToolControlService.UpdateManagers
{
    public class PocketSignatureServiceUpdater : IServiceUpdateManager
    {
        private List<WcfPocketSignature> mUpdates;
        private string mSerialNumber;
        /// <summary>
        /// Nothing in this class adds to the list, so it stays empty.
        /// </summary>
        public List<ICallbackUpdate> Callbacks { get; } = new List<ICallbackUpdate>();

        public PocketSignatureServiceUpdater(List<WcfPocketSignature> updates, string serialNumber)
        {
            mUpdates = updates;
            mSerialNumber = serialNumber;
        }

        /// <summary>
        /// Logs are written for every run of this manager.
        /// </summary>
        public bool AlwaysWriteLogs => true;

        /// <summary>
        /// The whole list and serial number go in one call, with a new manager built on each
        /// invocation.
        /// </summary>
        public void ManageUpdate(LogInfo logInfo, IEventAggregator eventAggregator = null) => new PocketSignatureFileMgr(logInfo.DbConnection, true).UpdateForDevice(mUpdates, mSerialNumber);

        public string GetUpdateType() => nameof(PocketSignatureServiceUpdater);

        /// <summary>
        /// For example, three signatures give "Count = 3".
        /// </summary>
        public string GetUpdateInfo() => $"Count = {mUpdates.Count}";

        public string GetPreviousInfo() => string.Empty;

        /// <summary>
        /// Always returns an empty list, so nothing here blocks the update.
        /// </summary>
        public List<ValidationError> Validate(LogInfo logInfo) => new List<ValidationError>();

        public virtual bool GeneratesDevicePendingUpdates => false;
    }
}
