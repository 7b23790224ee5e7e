/*
 * Serializable record of one Groups row, filled by GroupDb. GroupDb leaves InactivityTimeout,
 * DrawerOpenTimeout and DrawerOpenLegacy null when the database lacks those columns. The other
 * nullable properties are null where the row holds SQL NULL.
 */
using System;

namespace MigrationLegacyService.LegacyClasses
{
    [Serializable]
    public class Group
    {
        public int GroupId { get; set; }
        public string Name { get; set; }
        public string AuditImages { get; set; }
        public bool DualAudit { get; set; }
        public bool NotYourToolPrompt { get; set; }
        public double AutoLogoutTime { get; set; }
        public bool CompleteOpens { get; set; }
        public bool Deactivated { get; set; }
        public bool? AutoLogoutEnabled { get; set; }
        public bool WorkOrderEntryEnabled { get; set; }
        public bool SecondLookKitVerify { get; set; }
        public bool BoxAuditDrawerConfirm { get; set; }
        public bool BoxAuditToolConfirm { get; set; }
        public int AudioAlertLevel { get; set; }
        public int ImageQuality { get; set; }
        public int LogOutWarning { get; set; }
        public string Language { get; set; }
        public int? LocalFileServerId { get; set; }
        /// <summary>
        /// OptionsEnabled is the only setting here that has no counterpart on Box.
        /// </summary>
        public bool OptionsEnabled { get; set; }
        public int? ZoneId { get; set; }
        public int? InactivityTimeout { get; set; }
        public int? DrawerOpenTimeout { get; set; }
        public bool? DrawerOpenLegacy { get; set; }
    }
}
