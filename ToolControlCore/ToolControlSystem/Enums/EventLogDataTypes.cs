/*
 * Gives each kind of record that an event-log entry's data ids can point to a fixed number, with
 * None as 0.
 */
namespace ToolControlSystem.Enums
{
    /// <summary>
    /// What the data ids of an event-log entry refer to; stored by number.
    /// </summary>
    public enum EventLogDataTypes
    {
        None = 0,
        AccessPin = 1,
        Action = 2,
        AddressBook = 3,
        AddressEmployees = 4,
        AddressGroups = 5,
        Badge = 6,
        ChangedLocationAttachment = 7,
        Command = 8,
        Data = 9,
        Definition = 10,
        Employee = 11,
        GenericLocation = 12,
        Location = 13,
        LocationMasterMaterial = 14,
        LocationMaterial = 15,
        LocationTemplate = 16,
        MaintenanceType = 17,
        Manifest = 18,
        MasterMaterial = 19,
        MasterTool = 20,
        Parameter = 21,
        Personnel = 22,
        Profile = 23,
        Status = 24,
        StatusType = 25,
        Tlm = 26,
        Tool = 27,
        Unit = 28,
        Vendor = 29,
        /// <summary>
        /// Entries keep the number, so changing a member's value would make stored entries read as
        /// a different kind; a new kind goes after this one with the next number.
        /// </summary>
        Verification = 30,
    }
}
