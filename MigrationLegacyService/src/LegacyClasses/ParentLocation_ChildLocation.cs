/*
 * Serializable link pairing a ParentId with a ChildId.
 */
using System;

namespace MigrationLegacyService.LegacyClasses
{
    [Serializable]
    public class ParentLocation_ChildLocation
    {
        public int ParentId { get; set; }
        public int ChildId { get; set; }
    }
}
