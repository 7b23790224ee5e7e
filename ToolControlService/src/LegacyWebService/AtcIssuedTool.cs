/*
 * Data contract describing a tool issued to an employee: tool id, serial number, issue time,
 * employee id, optional parent and child ids and a work order. LogInfo flattens these into one
 * semicolon-separated string for logging, skipping the optional ids when they are unset.
 */
using System;
using System.Runtime.Serialization;
using System.Text;

namespace ToolControlService.LegacyWebService {
    [DataContract]
    public class AtcIssuedTool : IExtensibleDataObject {
        #region Public Properties
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public int ToolId { get; set; }

        [DataMember]
        public string SerialNumber { get; set; }

        [DataMember]
        public DateTime DateIssued { get; set; }

        [DataMember]
        public int EmployeeId { get; set; }

        [DataMember]
        public int? ParentId { get; set; }

        [DataMember]
        public int? ChildId { get; set; }

        [DataMember]
        public string WorkOrder { get; set; }
        #endregion

        #region Utility Methods
        public string LogInfo() {
            StringBuilder parameterLog = new StringBuilder();

            parameterLog.Append(String.Format("{0} = {1}; ", "ToolId", ToolId));
            parameterLog.Append("SerialNumber = " + SerialNumber + "; ");
            // With no format provider, String.Format renders DateIssued using the current
            // culture's default date-time pattern.
            parameterLog.Append(String.Format("{0} = {1}; ", "DateIssued", DateIssued));
            parameterLog.Append(String.Format("{0} = {1}; ", "EmployeeId", EmployeeId));
            // ParentId and ChildId are appended only when set, so a tool with neither logs just
            // ToolId, SerialNumber, DateIssued, EmployeeId and WorkOrder; a ParentId of 3 adds
            // "ParentId = 3; " before WorkOrder.
            if (ParentId != null) {
                parameterLog.Append(String.Format("{0} = {1}; ", "ParentId", ParentId.Value));
            }
            if (ChildId != null) {
                parameterLog.Append(String.Format("{0} = {1}; ", "ChildId", ChildId.Value));
            }
            parameterLog.Append("WorkOrder = " + WorkOrder + "; ");
            
            return parameterLog.ToString();
        }
        #endregion
    }
}
