using System;


using ToolControlDatabase.UpdateManagers;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;




namespace ToolControlService.UpdateManagers
{
    /// <summary>
    /// Specialized service updater class for device updatees.
    /// Performs updates by delegating to a ToolControlDatabase updater, and optionally returns a callback.
    /// </summary>
    public class DeviceServiceUpdater : AbstractServiceUpdater
    {

        private WcfDeviceUpdate mUpdate;

        /// <summary>
        /// The empty string and true are passed straight into the database updater unchanged.
        /// </summary>
        public DeviceServiceUpdater( WcfDeviceUpdate update, IUserDefinedFieldCacheProvider udfCache ) : base( new DeviceUpdater( update, String.Empty, udfCache, true ) )
        {
            mUpdate = update;
        }

        protected override ICallbackUpdate GetPrimaryCallback()
        {
            return new DeviceUpdateCallback( mUpdate );
        }

        protected override WcfPendingUpdate GetPendingUpdate( DateTime updateTime )
        {
            // The pending update is keyed on the device's inventory location, so queued parameter
            // changes reach every device at that location.
            return new WcfPendingUpdate( PendingUpdateTypes.pupDeviceParams, mUpdate.Device.InventoryLocationId, updateTime );
        }
    }
}
