using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.ChangeLogging
{
    /// <summary>
    /// Event logs of changes to a tool: about the tool (DataType Tool, the tool's id as DataIDWas
    /// and DataIDIs) at its home location and that location's logging parent.
    /// </summary>
    public static class ToolLogBuilder
    {
        public static WcfEventLog Deactivated(DateTime time, int employeeId, int toolId, int homeLocationId, int logAdminId) =>
            Changed(time, employeeId, toolId, homeLocationId, logAdminId, "Deactivated");

        public static WcfEventLog Activated(DateTime time, int employeeId, int toolId, int homeLocationId, int logAdminId) =>
            Changed(time, employeeId, toolId, homeLocationId, logAdminId, "Activated");

        public static WcfEventLog Added(DateTime time, int employeeId, int toolId, int homeLocationId, int logAdminId, string data)
        {
            var log = Changed(time, employeeId, toolId, homeLocationId, logAdminId, data);
            log.Action = ChangeActions.Added;
            log.DataIDWas = null;
            return log;
        }

        /// <summary>
        /// The tool moved from one home location to another.
        /// </summary>
        public static WcfEventLog Moved(DateTime time, int employeeId, int toolId, int fromLocationId, int fromParentId, int toLocationId, int toParentId)
        {
            var log = Changed(time, employeeId, toolId, fromLocationId, fromParentId, $"Moved from location {fromLocationId} to {toLocationId}");
            log.LocationDestID = toLocationId;
            log.ParentDestID = toParentId;
            return log;
        }

        public static WcfEventLog Changed(DateTime time, int employeeId, int toolId, int homeLocationId, int logAdminId, string data)
        {
            var log = ChangeLogBuilder.Build(time, employeeId, ChangeActions.Changed, EventLogDataTypes.Tool, toolId, toolId, data);
            log.ToolId = toolId;
            log.LocationSourceID = homeLocationId;
            log.ParentSourceID = logAdminId;
            return log;
        }
    }

    /// <summary>
    /// Event logs of tool statuses: set or cleared (StatusChanged), or asked for by an employee
    /// at a client (StatusRequestByID). The status id is DataIDIs when set, DataIDWas when cleared.
    /// </summary>
    public static class ToolStatusLogBuilder
    {
        public static WcfEventLog Added(DateTime time, int employeeId, int toolId, int homeLocationId, int logAdminId, int statusId, int deviceLocationId) =>
            Build(LogActions.StatusChanged, false, time, employeeId, employeeId, toolId, homeLocationId, logAdminId, statusId, deviceLocationId);

        public static WcfEventLog Deleted(DateTime time, int employeeId, int toolId, int homeLocationId, int logAdminId, int statusId, int deviceLocationId) =>
            Build(LogActions.StatusChanged, true, time, employeeId, employeeId, toolId, homeLocationId, logAdminId, statusId, deviceLocationId);

        public static WcfEventLog ChangeRequested(bool clearing, int employeeId, int affectedEmployeeId, int toolId, int homeLocationId, int logAdminId,
            int statusId, int deviceLocationId, DateTime time) =>
            Build(LogActions.StatusRequestByID, clearing, time, employeeId, affectedEmployeeId, toolId, homeLocationId, logAdminId, statusId, deviceLocationId);

        private static WcfEventLog Build(LogActions action, bool clearing, DateTime time, int employeeId, int affectedEmployeeId, int toolId, int homeLocationId,
            int logAdminId, int statusId, int deviceLocationId)
        {
            var log = ChangeLogBuilder.Build(time, employeeId, action, EventLogDataTypes.Status, clearing ? statusId : (int?)null, clearing ? (int?)null : statusId,
                $"{(clearing ? "Cleared" : "Set")} status {statusId}");
            log.AffectedEmployeeId = affectedEmployeeId > 0 ? affectedEmployeeId : (int?)null;
            log.ToolId = toolId;
            log.LocationSourceID = homeLocationId;
            log.ParentSourceID = logAdminId;
            log.DeviceID = deviceLocationId;
            return log;
        }
    }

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
            var tool = change.ToolChange ?? before;
            if (tool == null)
            {
                return logs;
            }
            int employee = eventLogInfo?.CurrentEmployeeId > 0 ? eventLogInfo.CurrentEmployeeId : logInfo.EmployeeId;
            var time = logInfo.LogTime;
            int toolId = change.ToolID;
            int home = tool.HomeLocationID;
            int parent = logParentGetter(home);

            if (change.ToolChange != null && before == null)
            {
                logs.Add(ToolLogBuilder.Added(time, employee, toolId, home, parent, $"Added tool {toolId} of master tool {tool.MasterToolID}"));
            }
            else if (change.ToolChange != null)
            {
                if (before.HomeLocationID != tool.HomeLocationID)
                {
                    logs.Add(ToolLogBuilder.Moved(time, employee, toolId, before.HomeLocationID, logParentGetter(before.HomeLocationID), home, parent));
                }
                var fields = Differences(before, tool);
                if (fields.Count > 0)
                {
                    logs.Add(ToolLogBuilder.Changed(time, employee, toolId, home, parent, string.Join("; ", fields)));
                }
                if (before.Deactivated != tool.Deactivated)
                {
                    logs.Add(tool.Deactivated ? ToolLogBuilder.Deactivated(time, employee, toolId, home, parent) : ToolLogBuilder.Activated(time, employee, toolId, home, parent));
                }
            }

            var issue = change.IssuedToolChange;
            if (issue != null)
            {
                var issued = issue.IssuedTool;
                var returned = previous?.IssuedTool;
                if (issued != null && issue.QuantityIssued > 0)
                {
                    logs.Add(IssueLog(time, employee, toolId, home, parent, issued, issue.QuantityIssued, "Issued"));
                }
                if (returned != null && (issue.QuantityReturned > 0 || issued == null))
                {
                    logs.Add(IssueLog(time, employee, toolId, home, parent, returned, issue.QuantityReturned > 0 ? issue.QuantityReturned : returned.Quantity, "Returned"));
                }
            }

            int device = eventLogInfo?.DeviceLocationId ?? tool.DeviceLocationID;
            foreach (var status in change.ToolStatusChanges ?? new WcfToolStatusUpdate[0])
            {
                logs.Add(status.Clearing
                    ? ToolStatusLogBuilder.Deleted(time, employee, toolId, home, parent, status.ToolStatus.StatusID, device)
                    : ToolStatusLogBuilder.Added(time, employee, toolId, home, parent, status.ToolStatus.StatusID, device));
            }
            foreach (var maintenance in change.ToolMaintenanceChanges ?? new WcfToolMaintenance[0])
            {
                logs.Add(ToolLogBuilder.Changed(time, employee, toolId, home, parent,
                    $"Maintenance {maintenance.MasterMaintenanceId}: due {maintenance.DueDate:d}, last {maintenance.DateLastMaintenance:d}, cycles {maintenance.Cycles}, uses {maintenance.Uses}, issues {maintenance.Issues}"));
            }
            foreach (var kitTool in change.KitToolsAdded ?? new WcfToolsParentChild[0])
            {
                logs.Add(ToolLogBuilder.Changed(time, employee, toolId, home, parent, $"Kit: added tool {kitTool.ChildId}"));
            }
            foreach (var kitTool in change.KitToolsRemoved ?? new WcfToolsParentChild[0])
            {
                logs.Add(ToolLogBuilder.Changed(time, employee, toolId, home, parent, $"Kit: removed tool {kitTool.ChildId}"));
            }
            if (eventLogInfo != null)
            {
                logs.ForEach(l => l.DeviceID = eventLogInfo.DeviceLocationId);
            }
            return logs;
        }

        private static WcfEventLog IssueLog(DateTime time, int employee, int toolId, int home, int parent, WcfIssuedTool issuedTool, decimal quantity, string what)
        {
            var log = ToolLogBuilder.Changed(time, employee, toolId, home, parent,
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
