/*
 * Serializable data holder pairing an integer ProfileId with a Name string.
 */
using System;

namespace MigrationLegacyService.LegacyClasses
{
    [Serializable]
    public class AdminProfile
    {
        public int ProfileId { get; set; }
        public string Name { get; set; }
    }
}
