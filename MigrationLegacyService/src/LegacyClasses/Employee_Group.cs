/*
 * Serializable link of an EmployeeId to a GroupId, carrying a ProfileId with each pair.
 * Employee_GroupDb fills it.
 */
using System;

namespace MigrationLegacyService.LegacyClasses
{
    [Serializable]
    public class Employee_Group
    {
        public int EmployeeId { get; set; }
        public int GroupId { get; set; }
        public int ProfileId { get; set; }
    }
}
