using System.Runtime.Serialization;

namespace ToolControlService.LegacyWebService {
    /// <summary>
    /// An employee's box-profile assignment on one box, as the per-box calls exchange it.
    /// </summary>
    [DataContract]
    public class AtcEmployeeBoxProfileData : AtcEmployeeBoxProfileCommonData {
    }

    /// <summary>
    /// Update request for an employee's box-profile assignment on one box, as the per-box calls
    /// take it.
    /// </summary>
    [DataContract]
    public class UpdateAtcEmployeeBoxProfileData : UpdateAtcEmployeeBoxProfileCommonData {
    }
}
