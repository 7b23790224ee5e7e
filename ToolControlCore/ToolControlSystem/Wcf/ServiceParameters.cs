using System;
using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// How employees sign in to clients: with their password kept by the system, through a
    /// Windows domain, or either.
    /// </summary>
    public enum AuthenticationMode
    {
        Internal = 0,
        Domain = 1,
        InternalOrDomain = 2,
    }

    /// <summary>
    /// What the devices' card scanners read from a badge.
    /// </summary>
    public enum CardScannerConfig
    {
        Disabled = 0,
        Magnetic = 1,
        Proximity = 2,
    }

    /// <summary>
    /// The settings the whole system shares. A part left null is not changed by an update.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfServiceParameters
    {
        [DataMember] public WcfAuthenticationParameters AuthenticationParams { get; set; }
        [DataMember] public WcfDeviceServiceLockoutParameters DeviceServiceParams { get; set; }
        [DataMember] public SmtpParameters SmtpParams { get; set; }
        [DataMember] public CardScannerConfig CardScannerConfig { get; set; }
        /// <summary>
        /// Tool maintenance dates may not be changed at devices.
        /// </summary>
        [DataMember] public bool? MaintenanceDateLockout { get; set; }
        [DataMember] public string DeviceBanner { get; set; }
        [DataMember] public long? DeviceBatteryControlShutdownDelaySeconds { get; set; }
        /// <summary>
        /// Minutes after which an issued tool counts as past due.
        /// </summary>
        [DataMember] public long? IssuedToolsPastDueTimeLength { get; set; }
        [DataMember] public string UserDefinedFieldTitleTool01 { get; set; }
        [DataMember] public string UserDefinedFieldTitleTool02 { get; set; }
    }

    [Serializable]
    [DataContract]
    public class WcfAuthenticationParameters
    {
        [DataMember] public AuthenticationMode Mode { get; set; }
        /// <summary>
        /// Windows domains whose accounts may sign in.
        /// </summary>
        [DataMember] public string[] UserDomains { get; set; }
        /// <summary>
        /// Saves the settings without checking that the current employee could still sign in.
        /// </summary>
        [DataMember] public bool BypassLoginCheck { get; set; }
    }

    /// <summary>
    /// The service (maintenance) access to devices: its salted password hash and the lockout
    /// after failed attempts.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfDeviceServiceLockoutParameters
    {
        [DataMember] public string Access { get; set; }
        [DataMember] public bool Enabled { get; set; }
        [DataMember] public int AllowedAttempts { get; set; }
        /// <summary>
        /// Minutes the service access stays locked.
        /// </summary>
        [DataMember] public int LockoutDuration { get; set; }
    }

    /// <summary>
    /// Range rules for the service parameters that are plain numbers.
    /// </summary>
    public static class WcfServiceParametersValidator
    {
        public const long MIN_BATTERY_CONTROL_SHUTDOWN_DELAY_SECONDS = 60;
        public const long MAX_BATTERY_CONTROL_SHUTDOWN_DELAY_SECONDS = 24 * 60 * 60;
        public const long MAX_ISSUED_TOOLS_PAST_DUE_TIME_MINUTES = 365L * 24 * 60;

        /// <summary>
        /// The delay before a device on battery shuts down must lie between one minute and one
        /// day.
        /// </summary>
        public static bool ValidateDeviceBatteryControlShutdownDelay(long? seconds, out ValidationError error) =>
            ValidateRange(seconds, MIN_BATTERY_CONTROL_SHUTDOWN_DELAY_SECONDS, MAX_BATTERY_CONTROL_SHUTDOWN_DELAY_SECONDS,
                "Device battery shutdown delay (seconds)", out error);

        /// <summary>
        /// The past-due time is optional; when set it must be between one minute and one year.
        /// </summary>
        public static bool ValidateIssuedToolsPastDueTimeLength(long? minutes, out ValidationError error)
        {
            if (minutes == null)
            {
                error = null;
                return true;
            }
            return ValidateRange(minutes, 1, MAX_ISSUED_TOOLS_PAST_DUE_TIME_MINUTES, "Issued tools past due time (minutes)", out error);
        }

        private static bool ValidateRange(long? value, long min, long max, string name, out ValidationError error)
        {
            if (value >= min && value <= max)
            {
                error = null;
                return true;
            }
            error = new ValidationError(-1, value > max ? ValidationErrorTypes.kMaxSize : ValidationErrorTypes.NotApplicable,
                FieldTypes.SerialNumber, value?.ToString(), $"{name} must be between {min} and {max}");
            return false;
        }
    }
}
