/*
 * Runs in-process tool changes through the AbstractServiceUpdater flow around a
 * ToolsInProcessUpdater and creates no pending update or primary callback of its own. In its
 * special-tasks step, each update that names a tool either deletes that tool's pending updates
 * except remote status changes, when deleting, or queues pending updates for issued employee and
 * location changes. A clear of the issued location is queued in both modes. It then queues a
 * callback for every issued tool the updater changed, inserts the pending list in one call and
 * calls the base step.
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
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class ToolsInProcessServiceUpdater : AbstractServiceUpdater
    {
        public ToolsInProcessServiceUpdater(List<WcfToolInProcess> updates, string bagTag,
            Func<List<WcfToolInProcess>, LogInfo, List<WcfEventLog>> logGetter,
            int? updateIssuedToEmployeeId, int? updateIssuedLocationId,
            bool clearIssuedLocationId, bool isDeleting = false)
            : base(new ToolsInProcessUpdater(updates, bagTag, logGetter,
                updateIssuedToEmployeeId, updateIssuedLocationId, clearIssuedLocationId, isDeleting))
        {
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
            var updateTime = DateTime.UtcNow;
            
            var updater = (ToolsInProcessUpdater) mUpdater;
            // Entries without a tool id get no pending updates.
            var idUpdates = updater.Updates.Where(u => u.ToolID != null);

            var toolsDb = new ToolsDb(connection, true);
            var toolGetter = new WcfToolGetter(connection);
            var issuedToolDb = new IssuedToolDb(connection);
            var pendingDb = new PendingUpdateDb(connection);
            
            var pending = new List<WcfPendingUpdate>();
            foreach (var toolChange in idUpdates)
            {
                // Read for every tool, since the clear entry below also needs it when deleting.
                var deviceLocId = toolGetter.GetByPrimaryKey(toolChange.ToolID.Value).DeviceLocationID;
                if (updater.IsDeleting)
                {
                    pendingDb.DeleteAllExceptRemoteStatusChangesForToolId(toolChange.ToolID.Value);
                }
                else
                {
                    if (updater.UpdateIssuedToEmployeeId != null)
                    {
                        pending.Add(new WcfPendingUpdate(
                            PendingUpdateTypes.UpdateIssuedToEmployee, toolChange.ToolID.Value,
                            deviceLocId, updateTime,
                            updater.UpdateIssuedToEmployeeId.Value, info.EmployeeId));
                    }

                    // When clearing is requested, no update-location entry is made here; the clear
                    // entry below carries the location id instead. Example: location 7 with
                    // clearing off gives UpdateIssuedLocationId with value 7; with clearing on it
                    // gives ClearIssuedLocationId with 7.
                    if (!updater.ClearIssuedLocationId)
                    {
                        if (updater.UpdateIssuedLocationId != null)
                        {
                            pending.Add(new WcfPendingUpdate(
                                PendingUpdateTypes.UpdateIssuedLocationId, toolChange.ToolID.Value,
                                deviceLocId, updateTime,
                                updater.UpdateIssuedLocationId.Value, info.EmployeeId));
                        }
                    }
                }

                // Outside the deleting branch, so a clear is queued even while deleting.
                if (updater.ClearIssuedLocationId)
                {
                    // Clearing without a location id queues nothing.
                    if (updater.UpdateIssuedLocationId != null)
                    {
                        pending.Add(new WcfPendingUpdate(
                            PendingUpdateTypes.ClearIssuedLocationId, toolChange.ToolID.Value,
                            deviceLocId, updateTime,
                            updater.UpdateIssuedLocationId.Value, info.EmployeeId));
                    }
                }
            }
            
            // These callbacks carry only the issued record, with no Tool object.
            Callbacks.AddRange(updater.UpdatedIssuedTools.Select(it => new ToolUpdateCallback(
                new WcfToolUpdate
                {
                    ToolID = it.ToolId,
                    UpdateIssuedTool = true,
                    IssuedTool = it
                })));
            
            // One insert for all tools; called even when the list is empty.
            pendingDb.Add(pending, "PendingUpdates");

            base.PerformSpecialTasks(eventAggregator, info);
        }
    }
}
