/*
 * Serializable location record with an integer ChildId, a Location string, two flags and a ZoneId
 * that stays null when unset.
 */
using System;

namespace MigrationLegacyService.LegacyClasses
{
    [Serializable]
    public class ChildLocation
    {
        public int ChildId { get; set; }
        public string Location { get; set; }
        public bool Deactivated { get; set; }
        public bool WorkOrderEntryEnabled { get; set; }
        public int? ZoneId { get; set; }
    }
}
