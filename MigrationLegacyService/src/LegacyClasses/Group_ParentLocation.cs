/*
 * Serializable link pairing a GroupId with a ParentId.
 */
using System;

namespace MigrationLegacyService.LegacyClasses
{
    [Serializable]
    public class Group_ParentLocation
    {
        public int GroupId { get; set; }
        public int ParentId { get; set; }
    }
}
