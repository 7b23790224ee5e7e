/*
 * Serializable employee record with an integer EmployeeId, string identity and contact fields, and
 * a required ProfileId. Carrier, ZoneId and three update timestamps are nullable.
 */
using System;

namespace MigrationLegacyService.LegacyClasses
{
    [Serializable]
    public class Employee
    {
        public int EmployeeId { get; set; }
        public string EmployeeNumber { get; set; }
        public string Password { get; set; }
        public bool ForcePasswordChange { get; set; }
        public string BadgeNumber { get; set; }
        public string Title { get; set; }
        public string FirstName { get; set; }
        public string MiddleInitial { get; set; }
        public string LastName { get; set; }
        public bool Deactivated { get; set; }
        public string Email { get; set; }
        public string CellPhone { get; set; }
        public int? Carrier { get; set; }
        public int ProfileId { get; set; }
        public string UserName { get; set; }
        /// <summary>
        /// These DateTime? timestamps stay null when unset, so check HasValue before reading Value.
        /// </summary>
        public DateTime? ImageUpdated { get; set; }
        public int? ZoneId { get; set; }
        public DateTime? BiometricsUpdated { get; set; }
        public DateTime? BiometricsFaceUpdated { get; set; }
    }
}
