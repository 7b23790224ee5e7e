/*
 * Serializable record of one box, identified by the string BoxId, with its settings held as plain
 * properties. The properties from AuditImages through DrawerOpenLegacy match those on Group by
 * name and type, except that Group also has OptionsEnabled. Code copying settings between the two
 * types can therefore map them one to one.
 */
using System;

namespace MigrationLegacyService.LegacyClasses
{
    [Serializable]
    public class Box
    {
        public string BoxId { get; set; }
        public string BoxName { get; set; }
        public string ComputerName { get; set; }
        public int Port { get; set; }
        /// <summary>
        /// The nullable ints (EmployeeId, InheritedOptions, LocalFileServerId, ZoneId and the two
        /// timeouts) stay null when no value is set, while Port, HardwareConfig and the other plain
        /// ints default to zero.
        /// </summary>
        public int? EmployeeId { get; set; }
        public DateTime? InspectionDate { get; set; }
        public string Notes { get; set; }
        public string SoftwareVersion { get; set; }
        public int HardwareConfig { get; set; }
        public int? InheritedOptions { get; set; }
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
        public int? ZoneId { get; set; }
        public int? InactivityTimeout { get; set; }
        public int? DrawerOpenTimeout { get; set; }
        public bool? DrawerOpenLegacy { get; set; }
    }
}
