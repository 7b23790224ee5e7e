/*
 * Data contract for one logged event: id, time and action id, plus optional references to a tool,
 * serial number, employee, parent and child ids, drawer, affected employee and work order, and
 * free-form Data text. Nullable ints let an event leave out any reference that does not apply.
 */
using System;
using System.Runtime.Serialization;

namespace ToolControlService.LegacyWebService {
    [DataContract]
    public class AtcLogEvent : IExtensibleDataObject {
        #region Public Properties
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public int EventId { get; set; }

        [DataMember]
        public DateTime EventTime { get; set; }

        [DataMember]
        public int ActionId { get; set; }

        [DataMember]
        public int? ToolId { get; set; }

        [DataMember]
        public string SerialNumber { get; set; }

        [DataMember]
        public int? EmployeeId { get; set; }

        [DataMember]
        public int? ParentId { get; set; }

        [DataMember]
        public int? ChildId { get; set; }

        [DataMember]
        public int? Drawer { get; set; }

        [DataMember]
        public int? AffectedEmployeeId { get; set; }

        [DataMember]
        public string WorkOrder { get; set; }

        [DataMember]
        public string Data { get; set; }
        #endregion
    }
}
