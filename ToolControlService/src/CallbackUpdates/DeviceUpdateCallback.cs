/*
 * Turns one device update into delegates that call OnDeviceUpdated with the same stored update on
 * admin and device callbacks alike; the update is only captured, not sent, until a caller invokes
 * the returned delegate, and LogInfo gives the class name.
 */
using ToolControlSystem.Wcf;
using ToolControlSystem;
using System;
using ToolControlSystem.Interfaces;

namespace ToolControlService.CallbackUpdates
{
    public class DeviceUpdateCallback : ICallbackUpdate
    {
        #region Properties

        readonly WcfDeviceUpdate mUpdate;

        #endregion

        public DeviceUpdateCallback(WcfDeviceUpdate update)
        {
             mUpdate = update; 
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
            => (callback) => callback.OnDeviceUpdated(deviceUpdate: mUpdate);

        public Action<IDeviceServiceCallback> GetDeviceUpdate()
            => (callback) => callback.OnDeviceUpdated(deviceUpdate: mUpdate);

        public string LogInfo()
            => GetType().Name;
    }
}
