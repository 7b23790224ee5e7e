/*
 * Serializable link pairing a SerialNumber string with a GroupId.
 */
using System;

namespace MigrationLegacyService.LegacyClasses
{
    [Serializable]
    public class Box_Group
    {
        public string SerialNumber { get; set; }
        public int GroupId { get; set; }
    }
}
