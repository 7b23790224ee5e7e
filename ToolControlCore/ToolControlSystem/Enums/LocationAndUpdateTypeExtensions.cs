namespace ToolControlSystem.Enums
{
    public static class LocationAndUpdateTypeExtensions
    {
        /// <summary>
        /// The REST API creates, changes and deletes only the structural locations below the root
        /// organization; devices join through the service and their sub-locations come from the
        /// devices.
        /// </summary>
        public static bool ApiCanModify(this LocationTypes type)
        {
            return type >= LocationTypes.Company && type <= LocationTypes.Wip;
        }

        /// <summary>
        /// Devices that keep their own copy of the system's data. Drop-off kiosks and attendant
        /// consoles work on the service's data through their calls, and other location types are
        /// no devices.
        /// </summary>
        public static bool HasInternalDb(this LocationTypes type)
        {
            return type == LocationTypes.Device || type == LocationTypes.ToolCrib || type == LocationTypes.FixtureStation;
        }

        /// <summary>
        /// Pending updates a device without its own database still needs: the settings of the
        /// device itself, its location and the system.
        /// </summary>
        public static bool SendToDeviceWithoutLocalDb(this PendingUpdateTypes type)
        {
            switch (type)
            {
                case PendingUpdateTypes.Device:
                case PendingUpdateTypes.Location:
                case PendingUpdateTypes.ServiceParameters:
                case PendingUpdateTypes.LocalFileServer:
                case PendingUpdateTypes.Customization:
                case PendingUpdateTypes.LocationGeneric:
                    return true;
                default:
                    return false;
            }
        }
    }
}
