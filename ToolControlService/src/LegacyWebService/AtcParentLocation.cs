/*
 * Data contract for a parent location with id, location text, deactivated and work-order-entry
 * flags, and its child locations nested as an array.
 */
using System.Runtime.Serialization;

namespace ToolControlService.LegacyWebService {
    [DataContract]
    public class AtcParentLocation : IExtensibleDataObject {
        #region Public Properties
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public int ParentId { get; set; }

        [DataMember]
        public string Location { get; set; }

        [DataMember]
        public bool Deactivated { get; set; }
        
        [DataMember]
        public bool WorkOrderEntryEnabled { get; set; }

        /// <summary>
        /// Nothing here fills or checks this array, so it may arrive null or empty.
        /// </summary>
        [DataMember]
        public AtcChildLocation[] Children { get; set; }
        #endregion
    }
}
