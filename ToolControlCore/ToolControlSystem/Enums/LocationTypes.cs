namespace ToolControlSystem.Enums
{
    /// <summary>
    /// Location types; stored by number in the location table.
    /// </summary>
    public enum LocationTypes
    {
        NotSpecified = 0,
        Organization = 1,
        Company = 2,
        Department = 3,
        Section = 4,
        Area = 5,
        Easyid = 6,
        Wip = 7,
        Device = 8,
        ToolCrib = 9,
        DropOff = 10,
        FixtureStation = 11,
        AttendantConsole = 12,
        Kiosk = 13,
        Customer = 14,
        PartNumber = 15,
        Shelf = 16,
        Nest = 17,
        Node = 18,
    }

    public static class LocationTypesExtensions
    {
        /// <summary>
        /// Structural locations (the root organization down to areas and the imported zones and
        /// work-in-process locations) hold structural locations and devices; devices and their
        /// sub-locations hold sub-locations. The organization is the root and has no parent.
        /// </summary>
        public static bool IsParentTypeValid(this LocationTypes child, LocationTypes parent)
        {
            if (child == LocationTypes.Organization)
            {
                return false;
            }
            if (child.IsSubLocation())
            {
                return parent.IsDevice() || parent.IsSubLocation();
            }
            return parent.IsStructural();
        }

        public static bool IsDevice(this LocationTypes type)
        {
            return type >= LocationTypes.Device && type <= LocationTypes.Kiosk;
        }

        public static bool IsSubLocation(this LocationTypes type)
        {
            return type >= LocationTypes.Customer;
        }

        private static bool IsStructural(this LocationTypes type)
        {
            return type >= LocationTypes.Organization && type <= LocationTypes.Wip;
        }

        /// <summary>
        /// The permission needed at a parent to add a location of this type under it or take one
        /// away from it.
        /// </summary>
        public static Permissions GetPermissionToAddOrRemoveLocationType(this LocationTypes type)
        {
            return type.IsDevice() ? Permissions.AddDeviceToExistingInstance : Permissions.Create;
        }

        /// <summary>
        /// The permission needed at the new parent to move a location of this type there.
        /// </summary>
        public static Permissions GetChangeHomeLocationExecutePermission(this LocationTypes type)
        {
            return type.GetPermissionToAddOrRemoveLocationType();
        }

        public static Permissions GetCanEditInfoPermission(this LocationTypes type)
        {
            return type.IsDevice() ? Permissions.Communications : Permissions.Update;
        }
    }
}
