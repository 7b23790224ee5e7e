/*
 * Serializable pair mapping an OriginalPartNumber string to a PartNumber string.
 */
using System;

namespace MigrationLegacyService.LegacyClasses
{
    [Serializable]
    public class ToolOriginalPartNumber
    {
        public string OriginalPartNumber { get; set; }
        public string PartNumber { get; set; }
    }
}
