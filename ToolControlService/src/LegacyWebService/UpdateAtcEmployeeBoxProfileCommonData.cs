/*
 * Data contract pairing a box id and employee number with a box profile and an AddDelete flag;
 * unlike AtcEmployeeBoxProfileCommonData it carries no group or admin profile.
 */
using System.Runtime.Serialization;

namespace ToolControlService.LegacyWebService {
    [DataContract]
    public class UpdateAtcEmployeeBoxProfileCommonData : IExtensibleDataObject {
        #region Public Properties
        public ExtensionDataObject ExtensionData { get; set; }
        
        [DataMember]
        public string BoxId { get; set; }

        [DataMember]
        public string EmployeeNumber { get; set; }

        [DataMember]
        public string BoxProfile { get; set; }

        [DataMember]
        public bool AddDelete { get; set; }
        #endregion
    }
}
