/*
 * Data contract holding a Result flag alongside boolean, integer and string value slots, all
 * serialized together regardless of which slot a caller reads.
 */
using System.Runtime.Serialization;

namespace ToolControlService.LegacyWebService {
    [DataContract]
    public class AtcSystemParameter : IExtensibleDataObject {
        #region Public Properties
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public bool Result { get; set; }

        [DataMember]
        public bool BooleanValue { get; set; }

        [DataMember]
        public int IntegerValue { get; set; }

        [DataMember]
        public string StringValue { get; set; }
        #endregion
    }
}
