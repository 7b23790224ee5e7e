/*
 * Runs tool status requests through the AbstractServiceUpdater flow around a
 * ToolStatusRequestUpdater and supplies no pending update or primary callback of its own. Its
 * special-tasks step then queues one callback per distinct tool with that tool's statuses as read
 * from the database at that moment. It inserts one pending update per status change, addressed to
 * the tool's device location, in a single batch. It then hands the updater's cached event logs to
 * an optional notification processor on a background task before calling the base step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Microsoft.Practices.Composite.Events;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlDatabase.UpdateManagers;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class ToolStatusRequestServiceUpdater : AbstractServiceUpdater
    {
        private readonly Action<List<WcfEventLog>> mNotificationsProcessor;

        public ToolStatusRequestServiceUpdater(List<WcfToolStatusUpdate> updates,
            Action<List<WcfEventLog>> notificationsProcessor)
            : base(new ToolStatusRequestUpdater(updates))
        {
            mNotificationsProcessor = notificationsProcessor;
        }

        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
        {
            return null;
        }

        protected override ICallbackUpdate GetPrimaryCallback()
        {
            return null;
        }

        protected override void PerformSpecialTasks(IEventAggregator eventAggregator,
            LogInfo info)
        {
            var connection = info.DbConnection;
            var updates = ((ToolStatusRequestUpdater) mUpdater).Updates;
            
            // Distinct matters beyond saving work: ToDictionary below throws on a repeated key.
            var toolIds = updates.Select(u => u.ToolStatus.ToolID).Distinct();
            var statusGetter = new WcfToolStatusGetter(connection);
            foreach (var id in toolIds)
            {
                Callbacks.Add(new ToolUpdateCallback(new WcfToolUpdate
                {
                    ToolID = id,
                    ToolStatuses = statusGetter.FilterByToolId(id).ToArray()
                }));
            }

            // One timestamp is shared by every pending update of this batch.
            var updateTime = DateTime.UtcNow;

            // get the device location ids using a caching AbstractGetter
            var toolGetter = new WcfToolGetter(connection);
            var toolDeviceLocations = toolIds.ToDictionary(id => id,
                id => toolGetter.GetByPrimaryKey(id).DeviceLocationID);
                
            // insert the pending updates all at once instead
            // of in a separate database transaction for each one
            var pendingDb = new PendingUpdateDb(connection);
            // Each status change keeps its own entry, so two changes to one tool give two pending
            // updates; Clearing picks StatusClear over StatusUpdate.
            pendingDb.Add(updates
                .Select(u => new WcfPendingUpdate(
                    u.Clearing
                        ? PendingUpdateTypes.StatusClear
                        : PendingUpdateTypes.StatusUpdate,
                    u.ToolStatus.ToolID,
                    toolDeviceLocations[u.ToolStatus.ToolID],
                    updateTime,
                    u.ToolStatus.StatusID,
                    info.EmployeeId))
                .ToList(), "PendingUpdates");

            if (mNotificationsProcessor != null)
            {
                // Not awaited, so the update does not wait for notifications; an exception there
                // is only logged and never reaches the caller.
                Task.Run(() =>
                {
                    try
                    {
                        mNotificationsProcessor(
                            ((ToolStatusRequestUpdater) mUpdater).CachedEventLogs);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex);
                    }
                });
            }

            // Runs after the callbacks and pending updates above are queued.
            base.PerformSpecialTasks(eventAggregator, info);
        }
    }
}
