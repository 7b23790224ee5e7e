/*
 * Serializable record holding a ToolId, a SerialNumber and an integer Type, plus nullable DueDate,
 * Interval, Uses and Interval2 that stay null when no value is present.
 */
using System;

namespace MigrationLegacyService.LegacyClasses
{
    [Serializable]
    public class CombinedMaintenance
    {
        public int ToolId { get; set; }
        public string SerialNumber { get; set; }
        public int Type { get; set; }
        public DateTime? DueDate { get; set; }
        public int? Interval { get; set; }
        public int? Uses { get; set; }
        public int? Interval2 { get; set; }
    }
}
