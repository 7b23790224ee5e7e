/*
 * Data contract mapping a tool name to a part number, a verification flag and associated part
 * numbers; unlike its siblings it has no ExtensionData, so undeclared incoming members are
 * dropped.
 */
using System.Runtime.Serialization;

namespace ToolControlService.LegacyWebService {
    [DataContract]
    public class AtcToolAlias {
        #region Public Properties
        [DataMember]
        public string ToolName { get; set; }

        [DataMember]
        public string PartNumber { get; set; }

        [DataMember]
        public bool VerificationRequired { get; set; }

        [DataMember]
        public string[] AssociatedPartNumbers { get; set; }
        #endregion
    }
}
