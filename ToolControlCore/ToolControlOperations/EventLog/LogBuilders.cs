using System;
using ToolControlDatabase.ChangeLogging;
using ToolControlOperations.EventLog.EventLogData;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlOperations.EventLog.DbChange
{
    /// <summary>
    /// Events of a tool's statuses. DataIDIs is the status type; notifications are looked up by
    /// it and by the source location.
    /// </summary>
    public static class ToolStatusLogBuilder
    {
        public static WcfEventLog Added(int? employeeId, int? affectedEmployeeId, int toolId, int locationId, int parentLocationId, int statusId,
            EventLogInfo eventLogInfo, DateTime eventTime)
        {
            return eventLogInfo.ApplyTo(Create(LogActions.DisplayConnected, employeeId, affectedEmployeeId, toolId, locationId, parentLocationId, statusId, eventTime));
        }

        public static WcfEventLog Deleted(int? employeeId, int? affectedEmployeeId, int toolId, int locationId, int parentLocationId, int statusId,
            EventLogInfo eventLogInfo, DateTime eventTime)
        {
            return eventLogInfo.ApplyTo(Create(LogActions.DisplayDisconnected, employeeId, affectedEmployeeId, toolId, locationId, parentLocationId, statusId, eventTime));
        }

        /// <summary>
        /// A status set or cleared on request for a tool on a device; a clearing request also
        /// names the status in DataIDWas.
        /// </summary>
        public static WcfEventLog ChangeRequested(bool clearing, int employeeId, int affectedEmployeeId, int toolId, int locationId, int parentLocationId, int statusId,
            int deviceLocationId, DateTime eventTime)
        {
            var log = Create(LogActions.StatusRequestByID, employeeId, affectedEmployeeId, toolId, locationId, parentLocationId, statusId, eventTime);
            log.DeviceID = deviceLocationId;
            log.DataIDWas = clearing ? statusId : (int?)null;
            return log;
        }

        private static WcfEventLog Create(LogActions action, int? employeeId, int? affectedEmployeeId, int toolId, int locationId, int parentLocationId, int statusId, DateTime eventTime)
        {
            return new WcfEventLog
            {
                EventTime = eventTime,
                Action = action,
                DataType = EventLogDataTypes.Status,
                DataIDIs = statusId,
                EmployeeId = employeeId,
                AffectedEmployeeId = affectedEmployeeId,
                ToolId = toolId,
                LocationSourceID = locationId,
                ParentSourceID = parentLocationId,
            };
        }
    }

    public static class ToolLogBuilder
    {
        /// <summary>
        /// A tool taken out of use (scrapped) by an employee.
        /// </summary>
        public static WcfEventLog Deactivated(DateTime eventTime, int employeeId, int toolId, int homeLocationId, int parentLocationId)
        {
            return new WcfEventLog
            {
                EventTime = eventTime,
                Action = LogActions.Changed,
                DataType = EventLogDataTypes.Tool,
                DataIDWas = toolId,
                DataIDIs = toolId,
                Data = "Deactivated",
                EmployeeId = employeeId,
                ToolId = toolId,
                LocationSourceID = homeLocationId,
                ParentSourceID = parentLocationId,
            };
        }
    }

    public static class EmailSupportLogBuilder
    {
        /// <summary>
        /// A failed e-mail, reported as a system error at the root location.
        /// </summary>
        public static WcfEventLog ReportError(string info)
        {
            return new WcfEventLog
            {
                EventTime = DateTime.UtcNow,
                Action = LogActions.ShutDown,
                LocationSourceID = EventLog.ROOT_LOCATION_ID,
                ParentSourceID = EventLog.ROOT_LOCATION_ID,
                Data = info,
            };
        }
    }
}

namespace ToolControlOperations.EventLog.Events
{
    public static class SystemLogBuilder
    {
        /// <summary>
        /// A custom sound file (of the numbered sound) uploaded to the service.
        /// </summary>
        public static WcfEventLog CustomSoundFileUploaded(DateTime eventTime, int soundIndex, string fileName)
        {
            return new WcfEventLog
            {
                EventTime = eventTime,
                Action = LogActions.Added,
                DataType = EventLogDataTypes.Data,
                DataIDIs = soundIndex,
                Data = System.IO.Path.GetFileName(fileName),
                LocationSourceID = EventLog.ROOT_LOCATION_ID,
                ParentSourceID = EventLog.ROOT_LOCATION_ID,
            };
        }
    }
}

namespace ToolControlOperations.EventLog.FileChange
{
    public static class AttachmentLogBuilder
    {
        /// <summary>
        /// An attachment added to or deleted from an object: the object's id is DataIDIs when added
        /// and DataIDWas when deleted, and also sits in the field of its kind (tool, employee,
        /// location); the file name or link is the data.
        /// </summary>
        public static WcfEventLog CreateAttachmentLog(bool isDeleting, int requesterId, int? assetId, int? toolId, int? employeeId, EventLogDataTypes objectType,
            int? whomId, string file, int? eventlogSlnId)
        {
            var objectId = whomId ?? assetId ?? toolId ?? employeeId ?? eventlogSlnId;
            return new WcfEventLog
            {
                EventTime = DateTime.UtcNow,
                Action = isDeleting ? LogActions.Deleted : LogActions.Added,
                DataType = objectType,
                DataIDWas = isDeleting ? objectId : null,
                DataIDIs = isDeleting ? null : objectId,
                EmployeeId = requesterId,
                AffectedEmployeeId = employeeId,
                ToolId = toolId,
                LocationSourceID = eventlogSlnId ?? EventLog.ROOT_LOCATION_ID,
                Data = file,
            };
        }
    }
}
