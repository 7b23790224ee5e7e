/*
 * Serializable location record with an integer ParentId, filled from ParentLocations by
 * ParentLocationDb. ZoneId is null when the row has none.
 */
using System;

namespace MigrationLegacyService.LegacyClasses
{
    [Serializable]
    public class ParentLocation
    {
        public int ParentId { get; set; }
        public string Location { get; set; }
        public bool Deactivated { get; set; }
        public bool WorkOrderEntryEnabled { get; set; }
        public int? ZoneId { get; set; }
    }
}
