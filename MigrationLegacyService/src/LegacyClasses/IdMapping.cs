/*
 * Serializable pair of an int Key and an int Value. The only constructor takes both, so they are
 * set together.
 */
using System;

namespace MigrationLegacyService.LegacyClasses
{
    [Serializable]
    public class IdMapping
    {
        public int Key { get; set; }
        public int Value { get; set; }

        public IdMapping(int key, int value)
        {
            Key = key;
            Value = value;
        }
    }
}
