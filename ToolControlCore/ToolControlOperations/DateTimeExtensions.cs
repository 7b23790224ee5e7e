using System;

namespace ToolControlOperations
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Seconds since 1970-01-01 UTC; a time of unspecified kind counts as UTC.
        /// </summary>
        public static long ToEpoch(this DateTime time)
        {
            return new DateTimeOffset(time.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(time, DateTimeKind.Utc) : time).ToUnixTimeSeconds();
        }
    }
}
