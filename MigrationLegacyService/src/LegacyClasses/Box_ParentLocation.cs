/*
 * Serializable link pairing a SerialNumber string with a ParentId.
 */
using System;

namespace MigrationLegacyService.LegacyClasses
{
    [Serializable]
    public class Box_ParentLocation
    {
        public string SerialNumber { get; set; }
        public int ParentId { get; set; }        
    }
}
