/*
 * Walks an enum's declared values: ValuesWhereTrue returns those a predicate accepts, and
 * IterateSingleFlags calls an action for each distinct value that has exactly one bit set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ToolControlSystem.Enums
{
    public static class EnumHelpers
    {
        public static IEnumerable<T> ValuesWhereTrue<T>(Func<T, bool> predicate) where T : struct, Enum
        {
            return Enum.GetValues(typeof(T)).Cast<T>().Where(predicate);
        }

        /// <summary>
        /// Calls <paramref name="action"/> once for each named single-bit value of a flags enum.
        /// </summary>
        public static void IterateSingleFlags<T>(Action<T> action) where T : struct, Enum
        {
            // Distinct makes names that share a value call the action only once.
            foreach (T value in Enum.GetValues(typeof(T)).Cast<T>().Distinct())
            {
                long bits = Convert.ToInt64(value);
                // bits & (bits - 1) clears the lowest set bit, so the result is zero only for a
                // single bit: 4 & 3 = 0 passes, while 6 & 5 = 4 fails. Zero is ruled out
                // separately.
                if (bits != 0 && (bits & (bits - 1)) == 0)
                {
                    action(value);
                }
            }
        }
    }
}
