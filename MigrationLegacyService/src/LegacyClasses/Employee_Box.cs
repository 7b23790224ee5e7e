/*
 * Serializable link of an EmployeeId to a SerialNumber, carrying a ProfileId with each pair.
 */
using System;

namespace MigrationLegacyService.LegacyClasses
{
    [Serializable]
    public class Employee_Box
    {
        public int EmployeeId { get; set; }
        public string SerialNumber { get; set; }
        public int ProfileId { get; set; }
    }
}
