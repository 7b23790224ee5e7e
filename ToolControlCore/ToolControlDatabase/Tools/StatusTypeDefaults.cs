using System.Collections.Generic;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedEnums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Constants
{
    /// <summary>
    /// The status types every database starts with: the built-in tool statuses (ToolStatuses) and
    /// the status the service gives the tools of a device that was retrieved at the edge. Protected
    /// ones cannot be edited; the legacy import takes behaviours and names for the others.
    /// </summary>
    public static class StatusTypeDefaults
    {
        private const StatusTypeSupportedDevices cIssuing = StatusTypeSupportedDevices.ToolCrib | StatusTypeSupportedDevices.FixtureStation
            | StatusTypeSupportedDevices.AttendantConsole | StatusTypeSupportedDevices.Kiosk;
        private const StatusTypeSupportedDevices cProcess = StatusTypeSupportedDevices.DropOff | StatusTypeSupportedDevices.AttendantConsole;

        /// <summary>
        /// New instances on every call, so that callers may change them.
        /// </summary>
        public static List<WcfStatusType> GetDefaults() => new List<WcfStatusType>
        {
            Create((int)ToolStatuses.Failed, "ToolStatuses_Failed", "FL", "#FF0000", StatusTypeBehaviors.GenerateWarning, cIssuing, false),
            Create((int)ToolStatuses.Missing, "ToolStatuses_Missing", "MS", "#FFA500", StatusTypeBehaviors.GenerateAlert, cIssuing, false),
            Create((int)ToolStatuses.LockedInPocket, "ToolStatuses_LockedInPocket", "LP", "#808080", StatusTypeBehaviors.None, StatusTypeSupportedDevices.ToolCrib, true),
            Create((int)ToolStatuses.ReadyForPickup, "ToolStatuses_ReadyForPickup", "RP", "#00BFFF", StatusTypeBehaviors.None, cProcess, false),
            Create((int)ToolStatuses.ChargingIn, "ToolStatuses_ChargingIn", "CI", "#1E90FF", StatusTypeBehaviors.None, cProcess, true),
            Create((int)ToolStatuses.Received, "ToolStatuses_Received", "RC", "#32CD32", StatusTypeBehaviors.None, cProcess, true),
            Create((int)ToolStatuses.ReceivedWaiting, "ToolStatuses_ReceivedWaiting", "RW", "#9ACD32", StatusTypeBehaviors.None, cProcess, true),
            Create((int)WcfEventLog.EventType.RetrievedAtEdge, "StatusTypes_RetrievedAtEdge", "RE", "#FFD700", StatusTypeBehaviors.GenerateWarning,
                StatusTypeSupportedDevices.ToolCrib, true),
        };

        /// <summary>
        /// T-SQL adding each default status type, with its two texts, when its id is not stored.
        /// </summary>
        internal static string[] DefaultRowStatements() => GetDefaults().Select(s =>
            $"IF NOT EXISTS (SELECT 1 FROM StatusTypes WHERE ID = {s.Id}) BEGIN {InsertText(s.AbbrevText)}; {InsertText(s.NameText)}; "
            + "INSERT INTO StatusTypes (ID, NameTextID, AbbrevTextID, Background, Behavior, SupportedDevices, Protected) "
            + $"VALUES ({s.Id}, SCOPE_IDENTITY(), SCOPE_IDENTITY() - 1, {Literal(s.Background)}, {(int)s.Behavior}, {(int)s.SupportedDevices}, {(s.Protected ? 1 : 0)}) END").ToArray();

        private static WcfStatusType Create(int id, string nameKey, string abbreviation, string background, StatusTypeBehaviors behavior,
            StatusTypeSupportedDevices devices, bool isProtected) => new WcfStatusType
        {
            Id = id,
            NameText = new WcfCustomText(EnumStrings.ResourceManager, nameKey),
            AbbrevText = new WcfCustomText { en = abbreviation },
            Background = background,
            Behavior = behavior,
            SupportedDevices = devices,
            Protected = isProtected,
        };

        private static string InsertText(WcfCustomText text) =>
            $"INSERT INTO CustomTexts (Localized, en, de, es, fr, it, ja, ko, pt, zh) VALUES ({(text.Localized ? 1 : 0)}, "
            + string.Join(", ", new[] { "en", "de", "es", "fr", "it", "ja", "ko", "pt", "zh" }.Select(c => Literal(text.GetText(c)))) + ")";

        private static string Literal(string value) => value == null ? "NULL" : "N'" + value.Replace("'", "''") + "'";
    }
}
