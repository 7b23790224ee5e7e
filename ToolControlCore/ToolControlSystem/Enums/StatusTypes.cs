using System;

namespace ToolControlSystem.Enums
{
    /// <summary>
    /// How a status type acts. Bit 1 raises a warning, bit 2 an alert (an alert always warns as
    /// well), bit 4 hides the tool's status. The legacy names are the same values under the names
    /// the legacy importer uses.
    /// </summary>
    [Flags]
    public enum StatusTypeBehaviors
    {
        None = 0,
        GenerateWarning = 1,
        GenerateAlert = 3,
        HideToolStatus = 4,
        Regular = None,
        KeyWarning = GenerateWarning,
        KeyNotify = GenerateAlert,
        Hide = HideToolStatus,
    }

    public static class StatusTypeBehaviorsHelper
    {
        private const int cWarningBit = 1;
        private const int cAlertBit = 2;
        private const int cHideBit = 4;

        public static bool GetGenerateWarning(StatusTypeBehaviors behavior)
        {
            return ((int)behavior & cWarningBit) != 0;
        }

        public static bool GetGenerateAlert(StatusTypeBehaviors behavior)
        {
            return ((int)behavior & cAlertBit) != 0;
        }

        public static bool GetHideToolStatus(StatusTypeBehaviors behavior)
        {
            return ((int)behavior & cHideBit) != 0;
        }
    }

    /// <summary>
    /// Device kinds on which a status type may be used.
    /// </summary>
    [Flags]
    public enum StatusTypeSupportedDevices
    {
        None = 0,
        ToolCrib = 1,
        DropOff = 2,
        FixtureStation = 4,
        AttendantConsole = 8,
        Kiosk = 16,
    }

    public static class StatusTypeSupportedDevicesHelper
    {
        public static void IterateAllFlags(Action<StatusTypeSupportedDevices> action)
        {
            EnumHelpers.IterateSingleFlags(action);
        }
    }

    /// <summary>
    /// What a generic location is used as.
    /// </summary>
    [Flags]
    public enum LocationGenericTypes
    {
        None = 0,
        Process = 1,
        Kit = 2,
    }

    public static class LocationGenericTypesHelper
    {
        public static void IterateAllFlags(Action<LocationGenericTypes> action)
        {
            EnumHelpers.IterateSingleFlags(action);
        }
    }
}
