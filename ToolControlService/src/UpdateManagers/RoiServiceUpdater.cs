/*
 * Writes the ROI of each pocket in a device drawer sync, using the ROI id already stored on the
 * matching pocket. It implements IServiceUpdateManager directly, without validation, callbacks or
 * pending updates. If one write fails, it records a message and rethrows.
 */
using System;
using System.Collections.Generic;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Getters;
using ToolControlDatabase.UpdateManagers;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Microsoft.Practices.Composite.Events;

namespace ToolControlService.UpdateManagers
{
    public class RoiServiceUpdater : IServiceUpdateManager
    {
        private WcfDeviceDrawerSyncInfo mUpdate;
        private readonly int mDeviceLocationId;
        public List<ICallbackUpdate> Callbacks { get; } = new List<ICallbackUpdate>();
        /// <summary>
        /// Empty unless a pocket's ROI write fails, and returned as previous info.
        /// </summary>
        private string mErrorMessage = string.Empty;

        public RoiServiceUpdater(WcfDeviceDrawerSyncInfo update, int deviceLocationId)
        {
            mUpdate = update;
            mDeviceLocationId = deviceLocationId;
        }

        public bool AlwaysWriteLogs => false;

        public void ManageUpdate(LogInfo logInfo, IEventAggregator eventAggregator = null)
        {
            WcfPocketGetter pocketGetter = new WcfPocketGetter(logInfo.DbConnection);
            RoiUpdater updater = null;

            foreach (WcfPocketSyncData info in mUpdate.PocketInfo)
            {
                // Entries with no pocket or no ROI are skipped silently.
                if (info.Pocket != null && info.Roi != null)
                {
                    WcfPocket existingPocket = pocketGetter.GetByPrimaryKey(info.Pocket.ID);
                    // Pockets not found in the database are skipped as well.
                    if (existingPocket != null)
                    {
                        WcfRoi roiWithCorrectId = info.Roi;
                        // The incoming ROI id is replaced with the stored pocket's ROIID before
                        // writing.
                        roiWithCorrectId.ID = existingPocket.ROIID;
                        // Reset on each pass, so a failure in the constructor cannot record the
                        // previous pocket's details.
                        updater = null;
                        try
                        {
                            updater = new RoiUpdater(roiWithCorrectId, true, mDeviceLocationId);
                            updater.ManageUpdate(logInfo);
                        }
                        catch (Exception)
                        {
                            // updater is null when this pocket's updater could not be built.
                            if (updater != null)
                            {
                                // Combines the updater's previous info with the new ROI's log
                                // text, separated by a newline.
                                mErrorMessage = $"{updater.GetPreviousInfo()}\n{roiWithCorrectId.LogInfo()}";
                            }
                            // Rethrows with the original stack, and the remaining pockets are not
                            // processed.
                            throw;
                        }
                    }
                }
            }
        }

        public string GetUpdateType() => nameof(RoiServiceUpdater);

        public string GetUpdateInfo() => mUpdate.LogInfo();

        public string GetPreviousInfo() => mErrorMessage;

        public List<ValidationError> Validate(LogInfo logInfo) => new List<ValidationError>();

        /// <summary>
        /// Always false, matching the absence of any pending update in this class.
        /// </summary>
        public virtual bool GeneratesDevicePendingUpdates { get => false; }
    }
}
