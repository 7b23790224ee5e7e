/*
 * Serializable record of a part number, tool name, verification flag, integer Id and an optional
 * ImageUpdated timestamp that is null when unset.
 */
using System;

namespace MigrationLegacyService.LegacyClasses
{
    [Serializable]
    public class ApplyToAllPart
    {
        public string PartNumber { get; set; }
        public string ToolName { get; set; }
        public bool VerificationRequired { get; set; }
        public int Id { get; set; }
        public DateTime? ImageUpdated { get; set; }
    }
}
