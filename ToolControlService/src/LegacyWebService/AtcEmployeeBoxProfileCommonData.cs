/*
 * Data contract linking an employee number and box id to a box profile, group and admin profile,
 * all carried as strings; ExtensionData keeps undeclared incoming members across a round-trip.
 */
using System.Runtime.Serialization;

namespace ToolControlService.LegacyWebService {
    [DataContract]
    public class AtcEmployeeBoxProfileCommonData : IExtensibleDataObject {
        #region Public Properties
        public ExtensionDataObject ExtensionData { get; set; }
        
        [DataMember]
        public string BoxId { get; set; }

        [DataMember]
        public string EmployeeNumber { get; set; }

        [DataMember]
        public string BoxProfile { get; set; }

        [DataMember]
        public string Group { get; set; }

        [DataMember]
        public string AdminProfile { get; set; }
        #endregion
    }
}
