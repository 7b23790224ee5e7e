namespace ToolControlSystem.Enums
{
    /// <summary>
    /// The built-in tool statuses; the value is the status type id in the database.
    /// </summary>
    public enum ToolStatuses
    {
        Failed = 1,
        Missing = 2,
        LockedInPocket = 3,
        ReadyForPickup = 4,
        ChargingIn = 5,
        Received = 6,
        ReceivedWaiting = 7,
    }

    public static class ToolStatusesExtensions
    {
        /// <summary>
        /// Statuses that mark a tool's place in the drop-off process; a tool holds one at a time.
        /// </summary>
        public static bool IsToolProcessStatus(this ToolStatuses status)
        {
            switch (status)
            {
                case ToolStatuses.ReadyForPickup:
                case ToolStatuses.ChargingIn:
                case ToolStatuses.Received:
                case ToolStatuses.ReceivedWaiting:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Statuses that keep a tool tied to its pocket.
        /// </summary>
        public static bool IsLockedWithPocket(this ToolStatuses status)
        {
            return status == ToolStatuses.LockedInPocket;
        }

        /// <summary>
        /// Statuses whose notification waits, since a device reporting it may clear it again soon.
        /// </summary>
        public static bool IsDelayedNotificationType(this ToolStatuses status)
        {
            return status == ToolStatuses.Missing;
        }
    }
}
