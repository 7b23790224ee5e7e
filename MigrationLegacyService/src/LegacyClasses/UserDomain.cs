/*
 * Serializable wrapper holding a single Domain string.
 */
using System;

namespace MigrationLegacyService.LegacyClasses
{
    [Serializable]
    public class UserDomain
    {
        public string Domain { get; set; }
    }
}
