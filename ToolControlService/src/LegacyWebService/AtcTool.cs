/*
 * Data contract for one tool in the legacy web service: identity, drawer, status ids, due dates,
 * user-defined fields and issue data. LogInfo flattens all of it into a single log line. It pulls
 * in the nested issued-tool log text and each user-defined field's ToString. IExtensibleDataObject
 * keeps unknown incoming members for re-serialization.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem;

namespace ToolControlService.LegacyWebService
{
    [DataContract]
    public class AtcTool : IExtensibleDataObject
    {
        /// <summary>
        /// Unknown members from an incoming message are stored here and round-tripped; this
        /// property is not serialized as a DataMember itself.
        /// </summary>
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public int ToolId { get; set; }

        [DataMember]
        public string SerialNumber { get; set; }

        [DataMember]
        public string ToolName { get; set; }

        [DataMember]
        public string PartNumber { get; set; }

        [DataMember]
        public int Drawer { get; set; }

        [DataMember]
        public int[] StatusIds { get; set; }

        [DataMember]
        public bool VerificationRequired { get; set; }

        /// <summary>
        /// Null when the tool has no calibration date; LogInfo then omits the entry rather than
        /// printing an empty value.
        /// </summary>
        [DataMember]
        public DateTime? CalibrationDueDate { get; set; }

        [DataMember]
        public DateTime? InspectionDueDate { get; set; }

        [DataMember]
        public bool ToolHasAlias { get; set; }

        [DataMember]
        public AtcUserDefinedField[] UserDefinedFields { get; set; }

        [DataMember]
        public AtcIssuedTool IssuedToolData { get; set; }

        [DataMember]
        public bool Deactivated { get; set; }

        [DataMember]
        public string Tag { get; set; }

        /// <summary>
        /// Builds "Name = value; " pairs in a fixed order. Null arrays, dates and nested objects
        /// are skipped entirely, while null strings print as an empty value.
        /// </summary>
        public string LogInfo()
        {
            var logInfo = new StringBuilder();
            logInfo.Append($"{nameof(ToolId)} = {ToolId}; ");
            logInfo.Append($"SerialNumber = {SerialNumber}; ");
            logInfo.Append($"ToolName = {ToolName}; ");
            logInfo.Append($"PartNumber = {PartNumber}; ");
            logInfo.Append($"{nameof(Drawer)} = {Drawer}; ");
            // Status ids are comma-joined, e.g. StatusIds {3, 7} gives "StatusIds = 3, 7; ".
            if (StatusIds != null) logInfo.Append($"StatusIds = {string.Join(", ", StatusIds)}; ");
            logInfo.Append($"{nameof(VerificationRequired)} = {VerificationRequired}; ");
            if (CalibrationDueDate != null) logInfo.Append($"{nameof(CalibrationDueDate)} = {(DateTime)CalibrationDueDate}; ");
            if (InspectionDueDate != null) logInfo.Append($"{nameof(InspectionDueDate)} = {(DateTime)InspectionDueDate}; ");
            logInfo.Append($"{nameof(ToolHasAlias)} = {ToolHasAlias}; ");
            // Each field adds "Label:x, Value:y; " with no field name prefix, so several fields
            // simply follow one another.
            if (UserDefinedFields != null)
                foreach (var UDF in UserDefinedFields)
                    logInfo.Append(UDF.ToString() + "; ");
            // The nested text is appended as returned, with no separator added here.
            if (IssuedToolData != null) logInfo.Append(IssuedToolData.LogInfo());
            logInfo.Append($"{nameof(Deactivated)} = {Deactivated}; ");
            logInfo.Append($"Tag = {Tag}; ");
            return logInfo.ToString();
        }
    }
}
