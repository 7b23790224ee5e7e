/*
 * Data contract carrying a child location's id, location text, deactivated flag and
 * work-order-entry flag; ExtensionData keeps incoming members this class does not declare, so they
 * survive a round-trip.
 */
using System.Runtime.Serialization;

namespace ToolControlService.LegacyWebService {
    [DataContract]
    public class AtcChildLocation : IExtensibleDataObject {
        #region Public Properties
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public int ChildId { get; set; }

        [DataMember]
        public string Location { get; set; }

        [DataMember]
        public bool Deactivated { get; set; }
        
        [DataMember]
        public bool WorkOrderEntryEnabled { get; set; }
        #endregion
    }
}
