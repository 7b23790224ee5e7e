/*
 * Serializable zone record with an integer Id, a Name and a Description, filled by ZoneDb.
 */
using System;

namespace MigrationLegacyService.LegacyClasses
{
    [Serializable]
    public class Zone
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
