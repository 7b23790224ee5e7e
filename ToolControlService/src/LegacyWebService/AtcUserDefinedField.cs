/*
 * Label/value pair attached to a legacy tool, serialized with unknown members preserved.
 */
using System.Runtime.Serialization;

namespace ToolControlService.LegacyWebService
{
    [DataContract]
    public class AtcUserDefinedField : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public string UserDefinedLabel { get; set; }

        [DataMember]
        public string UserDefinedValue { get; set; }

        /// <summary>
        /// Used by AtcTool.LogInfo; a null label or value concatenates as empty.
        /// </summary>
        public override string ToString() { return "Label:" + UserDefinedLabel + ", Value:" + UserDefinedValue; }
    }
}
