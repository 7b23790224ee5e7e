/*
 * Sends every tool at one device location back to the admin ancestor of that location, clears its
 * pocket and, if configured, deactivates it, writing each tool through ToolUpdater on the caller's
 * connection. Statuses locked with a pocket are split off, and durable tools without an issued
 * record may get one for the acting employee. A change log is built for each tool against the
 * matching entry in a separately fetched tool list. The logs are saved together after the loop.
 * The first failure stops the loop, stores diagnostic text for GetPreviousInfo and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Common;
using Microsoft.Practices.Composite.Events;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlDatabase.UpdateManagers;
using ToolControlDatabase.Validators;
using ToolControlOperations.EventLog.DbChange;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class ToolAbandonServiceUpdater : IServiceUpdateManager
    {
        public List<ICallbackUpdate> Callbacks { get; } = new List<ICallbackUpdate>();
        /// <summary>
        /// Location whose tools are abandoned; also used as the device location in every event log
        /// info.
        /// </summary>
        private readonly int mDeviceLocationId;
        private readonly bool mDeactivateAbandonedTools;
        private readonly IUserDefinedFieldCacheProvider mUdfCache;
        /// <summary>
        /// Set only when a ToolUpdater was built for the failing tool, otherwise it stays empty.
        /// </summary>
        private string mErrorMessage = string.Empty;

        public ToolAbandonServiceUpdater(int deviceLocationId, bool deactivateAbandonedTools,
            IUserDefinedFieldCacheProvider udfCache)
        {
            mDeviceLocationId = deviceLocationId;
            mDeactivateAbandonedTools = deactivateAbandonedTools;
            mUdfCache = udfCache;
        }

        public bool AlwaysWriteLogs => true;
        public virtual bool GeneratesDevicePendingUpdates => false;

        public void ManageUpdate(LogInfo logInfo,
            IEventAggregator eventAggregator = null)
        {
            var toolGetter = new WcfToolGetter(logInfo.DbConnection);
            var toolStatusGetter = new WcfToolStatusGetter(logInfo.DbConnection);

            // have to guess outdated tools from tools with outdated last locations.
            var origTools = toolGetter.FilterByLocationId(mDeviceLocationId, true);
            // The loop below changes these objects, while origTools is searched later for the
            // before-state handed to the change logger.
            var tools = toolGetter.FilterByLocationId(mDeviceLocationId, true);

            // Both the device and home location of each tool are set to this ancestor id.
            var facilityId = new LocationTreeDb(logInfo.DbConnection).GetAdminAncestorId(mDeviceLocationId);

            var issuedToolDb = new IssuedToolDb(logInfo.DbConnection);
            var masterToolGetter = new WcfMasterToolGetter(logInfo.DbConnection, mUdfCache);

            var events = new List<WcfEventLog>();
            // One cached getter is shared by the change logging of all tools in this call.
            var logParentGetter = new LocationTreeDb(logInfo.DbConnection).GetParentLocationLoggingForLocationId_CachedGetter();
            var eventLogInfo = new EventLogInfo
            {
                CurrentEmployeeId = logInfo.EmployeeId,
                DeviceLocationId = mDeviceLocationId
            };

            foreach (var tool in tools)
            {
                ToolUpdater updater = null;
                tool.DeviceLocationID = facilityId;
                tool.HomeLocationID = facilityId;
                tool.PocketID = null;
                // With |= a tool that was already deactivated stays so; the setting can only turn
                // deactivation on.
                tool.Deactivated |= mDeactivateAbandonedTools;
                var statuses = toolStatusGetter.FilterByToolId(tool.ID);

                // don't try to move locked tools because they probably have parent kits
                var lockedStatuses =
                    statuses.Where(ts => ((ToolStatuses) ts.StatusID).IsLockedWithPocket()).ToList();

                // If any status is locked with a pocket, the update carries only the other
                // statuses and the change record below carries the locked ones; with none locked
                // both stay null.
                var toolUpdate = new WcfToolUpdate
                {
                    ToolID = tool.ID,
                    Tool = tool,
                    ToolStatuses = lockedStatuses.Count > 0 
                        ? statuses.Where(ts => !((ToolStatuses) ts.StatusID).IsLockedWithPocket()).ToArray() 
                        : null
                };

                var toolChange = new WcfToolChangeUpdate(
                    tool.ID,
                    tool,
                    null,
                    lockedStatuses.Count > 0
                        ? lockedStatuses
                            .Select(cs => new WcfToolStatusUpdate(cs, logInfo.EmployeeId,
                                StatusLogReasons.Default, true)).ToArray()
                        : null);

                var master = masterToolGetter.GetByToolId(tool.ID);
                var issuedTool = issuedToolDb.GetById(tool.ID);
                // Checked after Deactivated was updated above, so with mDeactivateAbandonedTools
                // true no issued record is created.
                if (master.IssueBehavior.IsDurable() && issuedTool == null
                                                     && !tool.Deactivated && tool.ParentToolID == null)
                {
                    var newIssuedTool = new WcfIssuedTool
                    {
                        ToolId = tool.ID,
                        LoggingToolId = tool.ID,
                        EmployeeId = logInfo.EmployeeId,
                        IssuedTime = logInfo.LogTime,
                        Quantity = 1,
                        IssueBehavior = master.IssueBehavior
                    };
                    toolUpdate.UpdateIssuedTool = true;
                    toolUpdate.IssuedTool = newIssuedTool;
                    toolChange.IssuedToolChange = new WcfIssuedToolUpdate(newIssuedTool,
                        logInfo.EmployeeId, 1, 0);
                }

                try
                {
                    updater = new ToolUpdater(toolUpdate, mUdfCache, true, false);
                    updater.ManageUpdate(logInfo);
                    // The before-state pairs the original tool with the issued record read before
                    // this change, which may be null.
                    events.AddRange(ToolChangeLogger.LogChanges(toolChange,
                        new WcfToolUpdate
                        {
                            ToolID = tool.ID,
                            Tool = origTools.First(pt => pt.ID == toolUpdate.ToolID),
                            UpdateIssuedTool = true,
                            IssuedTool = issuedTool
                        },
                        logParentGetter, logInfo, eventLogInfo));
                    // A callback is queued only once the write and its change logging have both
                    // succeeded.
                    Callbacks.Add(new ToolUpdateCallback(toolUpdate));
                }
                catch (Exception)
                {
                    // Null when the ToolUpdater constructor itself threw, so no previous info
                    // exists.
                    if (updater != null)
                    {
                        mErrorMessage = updater.GetPreviousInfo() + "\n" + toolUpdate.LogInfo();
                    }
                    throw;
                }
            }

            // Event logs are written only after every tool has been updated; an exception above
            // leaves this method's logs unsaved.
            var eventsDb = new EventLogDb(logInfo.DbConnection, true);
            events.ForEach(l => eventsDb.AddEventLog(l));
            Callbacks.Add(new EventLogsUpdateCallback(events.ToArray()));
        }

        public string GetUpdateType()
        {
            return nameof(ToolAbandonServiceUpdater);
        }

        public string GetUpdateInfo()
        {
            // Example: location 12 with deactivation on gives "mDeviceLocationId: 12,
            // mDeactivateAbandonedTools: True".
            return $"{nameof(mDeviceLocationId)}: {mDeviceLocationId}, " +
                $"{nameof(mDeactivateAbandonedTools)}: {mDeactivateAbandonedTools}";
        }

        public string GetPreviousInfo()
        {
            return mErrorMessage;
        }

        /// <summary>
        /// No checks are made; the list is always empty.
        /// </summary>
        public List<ValidationError> Validate(LogInfo logInfo)
        {
            return new List<ValidationError>();
        }
    }
}
