/*
 * Serializable record with an integer NotificationId and EventId, plus Email and Text flags.
 * EmployeeId, GroupId and EmployeeGroupId are nullable, and the SerialNumber string may be unset.
 */
using System;

namespace MigrationLegacyService.LegacyClasses
{
    [Serializable]
    public class Notification
    {
        public int NotificationId { get; set; }
        public int? EmployeeId { get; set; }
        public string SerialNumber { get; set; }
        public int? GroupId { get; set; }
        public bool Email { get; set; }
        public bool Text { get; set; }
        public int EventId { get; set; }
        public int? EmployeeGroupId { get; set; }
    }
}
