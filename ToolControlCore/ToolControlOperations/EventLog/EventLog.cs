using ToolControlSystem;
using ToolControlSystem.Wcf;

namespace ToolControlOperations.EventLog
{
    public static class EventLog
    {
        /// <summary>
        /// The root of the location tree; events that belong to no location are logged there.
        /// </summary>
        public const int ROOT_LOCATION_ID = 1;
    }
}

namespace ToolControlOperations.EventLog.EventLogData
{
    public static class EventLogInfoExtensions
    {
        /// <summary>
        /// Fills the device and, while a session runs, its work location, generic location and
        /// work order into the event.
        /// </summary>
        public static WcfEventLog ApplyTo(this EventLogInfo info, WcfEventLog log)
        {
            if (info == null)
            {
                return log;
            }
            log.DeviceID = info.DeviceLocationId;
            if (info.SessionID != null)
            {
                log.LocationDestID = info.WorkLocation?.Id;
                log.ParentDestID = info.WorkLocationParentId;
                log.LocationGenericID = info.LocationGeneric?.Id;
                log.WorkOrder = info.WorkOrder;
            }
            return log;
        }
    }
}
