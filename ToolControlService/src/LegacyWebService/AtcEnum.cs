using System.Runtime.Serialization;

namespace ToolControlService.LegacyWebService {
    /// <summary>
    /// One value of an enumeration: its number and its name.
    /// </summary>
    [DataContract]
    public class AtcEnum : IExtensibleDataObject {
        #region Public Properties
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public int Index { get; set; }

        [DataMember]
        public string Value { get; set; }
        #endregion
    }
}
