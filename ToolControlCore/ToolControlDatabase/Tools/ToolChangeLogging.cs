/*
 * Builds the event logs for one tool change by comparing the change with the tool's earlier state,
 * and returns them as a list. LogChanges picks the logs that apply in a fixed order: added, moved,
 * field changes and activation, then issue and return, statuses, maintenances and kit content.
 * Most logs go through Changed, which stamps the tool id, home location and that location's
 * logging parent; IssueLog adds the issue details on top. When an EventLogInfo is supplied, its
 * employee and device take precedence over those of the LogInfo and the tool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlOperations.EventLog.DbChange;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.ChangeLogging
{
    /// <summary>
    /// Turns a change a device or client applied to a tool into event logs, comparing it with the
    /// tool as it was before.
    /// </summary>
    public static class ToolChangeLogger
    {
        /// <summary>
        /// previous holds the tool and its issue before the change; logParentGetter gives the
        /// logging parent of a location; eventLogInfo (optional) names the device and the employee
        /// acting there, who otherwise is the logInfo's.
        /// </summary>
        public static List<WcfEventLog> LogChanges(WcfToolChangeUpdate change, WcfToolUpdate previous, Func<int, int> logParentGetter, LogInfo logInfo,
            EventLogInfo eventLogInfo)
        {
            var logs = new List<WcfEventLog>();
            var before = previous?.Tool;
            // The tool after the change, or the earlier one when the change carries no tool data;
            // with neither there is nothing to place a log at, so an empty list is returned.
            var tool = change.ToolChange ?? before;
            if (tool == null)
            {
                return logs;
            }
            // A null eventLogInfo makes the comparison false, so the LogInfo's employee is used;
            // the same happens when the event names an employee id of 0 or less.
            int employee = eventLogInfo?.CurrentEmployeeId > 0 ? eventLogInfo.CurrentEmployeeId : logInfo.EmployeeId;
            var time = logInfo.LogTime;
            int toolId = change.ToolID;
            int home = tool.HomeLocationID;
            // Computed once for the current home location; the move log below asks separately for
            // the old location's parent.
            int parent = logParentGetter(home);

            // No earlier tool means the change created it: one Added log with no earlier data id,
            // and no field comparison.
            if (change.ToolChange != null && before == null)
            {
                var added = Changed(time, employee, toolId, home, parent, $"Added tool {toolId} of master tool {tool.MasterToolID}");
                added.Action = LogActions.Added;
                added.DataIDWas = null;
                logs.Add(added);
            }
            else if (change.ToolChange != null)
            {
                // A move is logged at the old location, with the new one and its parent as
                // destination; for example, a move from 3 to 7 gives source 3 and destination 7.
                if (before.HomeLocationID != tool.HomeLocationID)
                {
                    var moved = Changed(time, employee, toolId, before.HomeLocationID, logParentGetter(before.HomeLocationID), $"Moved from location {before.HomeLocationID} to {home}");
                    moved.LocationDestID = home;
                    moved.ParentDestID = parent;
                    logs.Add(moved);
                }
                // Home location and activation are left out of the field list because each gets
                // its own log just above or below.
                var fields = Differences(before, tool);
                if (fields.Count > 0)
                {
                    logs.Add(Changed(time, employee, toolId, home, parent, string.Join("; ", fields)));
                }
                if (before.Deactivated != tool.Deactivated)
                {
                    // Deactivation has its own builder; reactivation is only a changed log reading
                    // Activated.
                    logs.Add(tool.Deactivated ? ToolLogBuilder.Deactivated(time, employee, toolId, home, parent) : Changed(time, employee, toolId, home, parent, "Activated"));
                }
            }

            var issue = change.IssuedToolChange;
            if (issue != null)
            {
                var issued = issue.IssuedTool;
                var returned = previous?.IssuedTool;
                // An issue log needs the new issue and a positive issued quantity; for example, a
                // quantity going from 2 to 5 gives an Issued 3 log.
                if (issued != null && issue.QuantityIssued > 0)
                {
                    logs.Add(IssueLog(time, employee, toolId, home, parent, issued, issue.QuantityIssued, "Issued"));
                }
                // A return is logged against the previous issue, so the text names its earlier
                // holder. When the tool is returned outright (no new issue) and no quantity comes
                // with it, the previous issue's whole quantity is logged.
                if (returned != null && (issue.QuantityReturned > 0 || issued == null))
                {
                    logs.Add(IssueLog(time, employee, toolId, home, parent, returned, issue.QuantityReturned > 0 ? issue.QuantityReturned : returned.Quantity, "Returned"));
                }
            }

            // The event's device when there is one, otherwise the tool's own device location.
            int device = eventLogInfo?.DeviceLocationId ?? tool.DeviceLocationID;
            foreach (var status in change.ToolStatusChanges ?? new WcfToolStatusUpdate[0])
            {
                // A cleared status is logged as deleted, and any other status as added.
                var statusLog = status.Clearing
                    ? ToolStatusLogBuilder.Deleted(employee, employee, toolId, home, parent, status.ToolStatus.StatusID, eventLogInfo, time)
                    : ToolStatusLogBuilder.Added(employee, employee, toolId, home, parent, status.ToolStatus.StatusID, eventLogInfo, time);
                statusLog.DeviceID = device;
                logs.Add(statusLog);
            }
            foreach (var maintenance in change.ToolMaintenanceChanges ?? new WcfToolMaintenance[0])
            {
                // One log for each maintenance entry in the change, with dates in the current
                // culture's short date format.
                logs.Add(Changed(time, employee, toolId, home, parent,
                    $"Maintenance {maintenance.MasterMaintenanceId}: due {maintenance.DueDate:d}, last {maintenance.DateLastMaintenance:d}, cycles {maintenance.Cycles}, uses {maintenance.Uses}, issues {maintenance.Issues}"));
            }
            foreach (var kitTool in change.KitToolsAdded ?? new WcfToolsParentChild[0])
            {
                logs.Add(Changed(time, employee, toolId, home, parent, $"Kit: added tool {kitTool.ChildId}"));
            }
            foreach (var kitTool in change.KitToolsRemoved ?? new WcfToolsParentChild[0])
            {
                logs.Add(Changed(time, employee, toolId, home, parent, $"Kit: removed tool {kitTool.ChildId}"));
            }
            // Every log, not only the status logs, then carries the event's device location.
            if (eventLogInfo != null)
            {
                logs.ForEach(l => l.DeviceID = eventLogInfo.DeviceLocationId);
            }
            return logs;
        }

        /// <summary>
        /// A change of the tool: the tool's id as DataIDWas and DataIDIs, at its home location
        /// and that location's logging parent.
        /// </summary>
        private static WcfEventLog Changed(DateTime time, int employeeId, int toolId, int homeLocationId, int logAdminId, string data)
        {
            // Both data id positions hold the tool id because the tool stays the same row; the
            // Added case clears the earlier one afterwards.
            var log = ChangeLogBuilder.Build(time, employeeId, LogActions.Changed, EventLogDataTypes.Tool, toolId, toolId, data);
            log.ToolId = toolId;
            log.LocationSourceID = homeLocationId;
            log.ParentSourceID = logAdminId;
            return log;
        }

        private static WcfEventLog IssueLog(DateTime time, int employee, int toolId, int home, int parent, WcfIssuedTool issuedTool, decimal quantity, string what)
        {
            // The text names the employee when the issue has one, and the location otherwise; the
            // log keeps both ids, plus the generic location and the work order.
            var log = Changed(time, employee, toolId, home, parent,
                $"{what} {quantity} to {(issuedTool.EmployeeId != null ? "employee " + issuedTool.EmployeeId : "location " + issuedTool.LocationId)}");
            log.AffectedEmployeeId = issuedTool.EmployeeId;
            log.LocationDestID = issuedTool.LocationId;
            log.LocationGenericID = issuedTool.GenericId;
            log.WorkOrder = issuedTool.WorkOrder;
            log.Quantity = quantity;
            return log;
        }

        /// <summary>
        /// "Field: was => is" for each stored field (location, id and activation aside) that differs.
        /// </summary>
        private static List<string> Differences(WcfTool before, WcfTool after) =>
            DbRows.Columns(typeof(WcfTool))
                .Where(p => p.Name != nameof(WcfTool.ID) && p.Name != nameof(WcfTool.HomeLocationID) && p.Name != nameof(WcfTool.Deactivated))
                .Where(p => !Equals(p.GetValue(before), p.GetValue(after)))
                .Select(p => $"{p.Name}: {p.GetValue(before)} => {p.GetValue(after)}").ToList();
    }
}
