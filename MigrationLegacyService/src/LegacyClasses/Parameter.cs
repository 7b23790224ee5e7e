/*
 * Serializable named parameter with an integer ParametersKey and one nullable value slot per type.
 * ParameterDb leaves each slot null when its column is NULL.
 */
using System;

namespace MigrationLegacyService.LegacyClasses
{
    [Serializable]
    public class Parameter
    {
        public int ParametersKey { get; set; }
        public string Name { get; set; }
        public string ValueText { get; set; }
        public DateTime? ValueDateTime { get; set; }
        public int? ValueLong { get; set; }
        public double? ValueDouble { get; set; }
        public bool? ValueBoolean { get; set; }
    }
}
