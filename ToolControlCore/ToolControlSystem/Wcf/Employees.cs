using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    [Serializable]
    [DataContract]
    public class WcfEmployee
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public string CustomerId { get; set; }
        [DataMember] public string UserName { get; set; }
        [DataMember] public string Badge { get; set; }
        [DataMember] public string Title { get; set; }
        [DataMember] public string FirstName { get; set; }
        [DataMember] public string MiddleInitial { get; set; }
        [DataMember] public string LastName { get; set; }
        [DataMember] public string Email { get; set; }
        [DataMember] public string CellPhone { get; set; }
        /// <summary>
        /// Cellular carrier used to text notifications: 1 AT&amp;T, 2 Verizon, 3 Sprint, 4 T-Mobile.
        /// </summary>
        [DataMember] public int? Carrier { get; set; }
        [DataMember] public bool Deactivated { get; set; }
        [DataMember] public int HomeLocationId { get; set; }
        [DataMember] public Languages Language { get; set; }
        [DataMember] public DateTime? ImageUpdated { get; set; }
        [DataMember] public WcfTemporaryBadge TemporaryBadge { get; set; }

        /// <summary>
        /// First name, middle initial, last name and title, blanks left out.
        /// </summary>
        public string DisplayName =>
            string.Join(" ", new[] { FirstName, MiddleInitial, LastName, Title }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));
    }

    /// <summary>
    /// A badge an employee may use for toolbox access until EndTime.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfTemporaryBadge
    {
        [DataMember] public int EmployeeId { get; set; }
        [DataMember] public string Badge { get; set; }
        [DataMember] public DateTime EndTime { get; set; }
    }

    [Serializable]
    [DataContract]
    public class WcfEmployeeAccess
    {
        [DataMember] public int EmployeeId { get; set; }
        [DataMember] public string PwHash { get; set; }
        [DataMember] public bool ForcePwChange { get; set; }
    }

    /// <summary>
    /// An issued API token; times are kept as Unix seconds, as in the token's claims.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfEmployeeToken
    {
        public WcfEmployeeToken(int employeeId, long issuedAt, long notBefore, long expires)
        {
            EmployeeId = employeeId;
            IssuedAt = issuedAt;
            NotBefore = notBefore;
            Expires = expires;
        }

        [DataMember] public int EmployeeId { get; set; }
        [DataMember] public long IssuedAt { get; set; }
        [DataMember] public long NotBefore { get; set; }
        [DataMember] public long Expires { get; set; }

        public DateTime IssuedAtDateTime => DateTimeOffset.FromUnixTimeSeconds(IssuedAt).UtcDateTime;
        public DateTime? NotBeforeDateTime => DateTimeOffset.FromUnixTimeSeconds(NotBefore).UtcDateTime;
        public DateTime ExpiresDateTime => DateTimeOffset.FromUnixTimeSeconds(Expires).UtcDateTime;
    }

    /// <summary>
    /// An employee with its access, group memberships and location profiles; a null list leaves
    /// that part unchanged.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfEmployeeUpdate
    {
        [DataMember] public WcfEmployee Employee { get; set; }
        [DataMember] public WcfEmployeeAccess EmployeeAccess { get; set; }
        [DataMember] public List<int> Groups { get; set; }
        [DataMember] public List<WcfProfileRelation> LocationProfiles { get; set; }
    }

    [Serializable]
    [DataContract]
    public class WcfGroup
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public bool Deactivated { get; set; }
        [DataMember] public int HomeLocationId { get; set; }
    }

    [Serializable]
    [DataContract]
    public class WcfGroupUpdate
    {
        [DataMember] public WcfGroup Group { get; set; }
        [DataMember] public List<int> Employees { get; set; }
        [DataMember] public List<WcfProfileRelation> LocationProfiles { get; set; }
    }

    /// <summary>
    /// A profile granted at a location (TargetID) to an employee or group.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfProfileRelation
    {
        [DataMember] public int TargetID { get; set; }
        [DataMember] public int ProfileID { get; set; }
    }
}
