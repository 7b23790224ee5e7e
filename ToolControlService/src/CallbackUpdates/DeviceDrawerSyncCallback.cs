/*
 * Delivers one drawer-sync record to admin clients through OnDeviceDrawerSyncUpdated; asking it
 * for a device-side delegate throws NotSupportedException, so code that fans out to devices must
 * not request one from this type, and LogInfo gives only the class name.
 */
using ToolControlSystem.Wcf;
using System;
using ToolControlSystem;
using ToolControlSystem.Interfaces;

namespace ToolControlService.CallbackUpdates
{
    public class DeviceDrawerSyncCallback : ICallbackUpdate
    {
        #region Properties

        readonly WcfDeviceDrawerSyncInfo mUpdate;

        #endregion

        public DeviceDrawerSyncCallback(WcfDeviceDrawerSyncInfo update)
        {
            mUpdate = update;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
            => (callback) => callback.OnDeviceDrawerSyncUpdated(deviceDrawerSyncInfo: mUpdate);

        public Action<IDeviceServiceCallback> GetDeviceUpdate()
            => throw new NotSupportedException();

        public string LogInfo()
            => GetType().Name;
    }
}
