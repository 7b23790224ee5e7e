using System;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// One entry of the event log. Ids that do not apply to the event are null.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfEventLog
    {
        /// <summary>
        /// Status type ids the service itself assigns to events it records for devices.
        /// </summary>
        public enum EventType
        {
            /// <summary>
            /// The device (the edge) went off line with its tools.
            /// </summary>
            RetrievedAtEdge = 8,
        }

        [DataMember] public long ID { get; set; }
        [DataMember] public DateTime EventTime { get; set; }
        [DataMember] public LogActions Action { get; set; }
        [DataMember] public EventLogDataTypes DataType { get; set; }
        [DataMember] public int? DataIDWas { get; set; }
        [DataMember] public int? DataIDIs { get; set; }
        [DataMember] public string Data { get; set; }
        [DataMember] public int? EmployeeId { get; set; }
        [DataMember] public int? AffectedEmployeeId { get; set; }
        [DataMember] public int? GroupID { get; set; }
        [DataMember] public int? ToolId { get; set; }
        [DataMember] public int? DeviceID { get; set; }
        [DataMember] public int? Drawer { get; set; }
        [DataMember] public int? RoiID { get; set; }
        [DataMember] public int? LocationSourceID { get; set; }
        [DataMember] public int? LocationDestID { get; set; }
        [DataMember] public int? LocationGenericID { get; set; }
        [DataMember] public int? ParentSourceID { get; set; }
        [DataMember] public int? ParentDestID { get; set; }
        [DataMember] public int? ParentAffEmpID { get; set; }
        [DataMember] public int? ParentGroupID { get; set; }
        [DataMember] public decimal? Quantity { get; set; }
        [DataMember] public string WorkOrder { get; set; }

        public string LogInfo()
        {
            var text = new StringBuilder($"Event {ID} {EventTime:o} {Action} {DataType}");
            void Add(string name, object value)
            {
                if (value != null)
                    text.Append($" {name}={value}");
            }
            Add("was", DataIDWas);
            Add("is", DataIDIs);
            Add("emp", EmployeeId);
            Add("affEmp", AffectedEmployeeId);
            Add("group", GroupID);
            Add("tool", ToolId);
            Add("device", DeviceID);
            Add("drawer", Drawer);
            Add("roi", RoiID);
            Add("src", LocationSourceID);
            Add("dest", LocationDestID);
            Add("generic", LocationGenericID);
            Add("qty", Quantity);
            Add("wo", WorkOrder);
            Add("data", Data);
            return text.ToString();
        }
    }

    /// <summary>
    /// A change a device still has to receive. UpdateId names the changed item; for tool changes
    /// ToolId is the tool and SecondaryId the employee responsible.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfPendingUpdate
    {
        public WcfPendingUpdate()
        {
        }

        public WcfPendingUpdate(PendingUpdateTypes updateType, int updateId, DateTime timeUpdated)
        {
            UpdateType = updateType;
            UpdateId = updateId;
            TimeUpdated = timeUpdated;
        }

        public WcfPendingUpdate(PendingUpdateTypes updateType, int toolId, int locationId, DateTime timeUpdated, int updateId, int secondaryId)
            : this(updateType, updateId, timeUpdated)
        {
            ToolId = toolId;
            LocationId = locationId;
            SecondaryId = secondaryId;
        }

        [DataMember] public PendingUpdateTypes UpdateType { get; set; }
        [DataMember] public int UpdateId { get; set; }
        [DataMember] public int LocationId { get; set; }
        [DataMember] public int ToolId { get; set; }
        [DataMember] public int SecondaryId { get; set; }
        [DataMember] public DateTime TimeUpdated { get; set; }

        public string LogInfo() =>
            $"Pending {UpdateType} id={UpdateId} location={LocationId} tool={ToolId} secondary={SecondaryId} time={TimeUpdated:o}";
    }
}

namespace ToolControlSystem
{
    using ToolControlSystem.Wcf;

    /// <summary>
    /// What a device needs to log events for a tool change or an attendant's session: the device,
    /// the employee acting, and while a session runs its id and work location.
    /// </summary>
    [Serializable]
    [DataContract]
    public class EventLogInfo
    {
        [DataMember] public int DeviceLocationId { get; set; }
        [DataMember] public int CurrentEmployeeId { get; set; }
        [DataMember] public int? SessionID { get; set; }
        [DataMember] public DateTime? SessionStart { get; set; }
        [DataMember] public int? WorkLocationParentId { get; set; }
        [DataMember] public WcfLocation WorkLocation { get; set; }
        [DataMember] public WcfLocationGeneric LocationGeneric { get; set; }
        [DataMember] public string WorkOrder { get; set; }

        /// <summary>
        /// Starts a session; its id is the start time in Unix seconds, unique on the device.
        /// </summary>
        public void StartSession(int? workLocationParentId, WcfLocation workLocation, WcfLocationGeneric locationGeneric, string workOrder)
        {
            var now = DateTime.UtcNow;
            SessionStart = now;
            SessionID = (int)new DateTimeOffset(now).ToUnixTimeSeconds();
            WorkLocationParentId = workLocationParentId;
            WorkLocation = workLocation;
            LocationGeneric = locationGeneric;
            WorkOrder = workOrder;
        }

        public void EndSession()
        {
            SessionID = null;
            SessionStart = null;
            WorkLocationParentId = null;
            WorkLocation = null;
            LocationGeneric = null;
            WorkOrder = null;
        }
    }
}
