using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem.Enums;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// The permission ids a profile holds: the Permissions values, and for each tool status the
    /// ids that allow setting it (status id - 1 + 1024) and clearing it (status id - 1 + 1152).
    /// </summary>
    public static class ProfilePermissions
    {
        public const int StatusSetBase = 1024;
        public const int StatusClearBase = 1152;

        /// <summary>
        /// The size of a combined permission array: callers index it with a permission id or with
        /// several ids ORed together, which stays below 2048 for ids below 1280.
        /// </summary>
        public const int ArraySize = 2048;

        /// <summary>
        /// Every permission id a profile shows, whether allowed or not: the Permissions values and
        /// the set and clear ids of the built-in tool statuses.
        /// </summary>
        public static IEnumerable<int> Listed =>
            Enum.GetValues(typeof(Permissions)).Cast<int>()
                .Concat(Enum.GetValues(typeof(ToolStatuses)).Cast<int>().SelectMany(s => new[] { s - 1 + StatusSetBase, s - 1 + StatusClearBase }));
    }
}
