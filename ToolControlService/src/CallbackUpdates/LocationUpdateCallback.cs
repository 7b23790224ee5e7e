/*
 * Wraps one location update for both admin and device clients. Each Get method returns a delegate
 * that calls OnLocationUpdated with the stored update when it is run against a callback.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
    public class LocationUpdateCallback : ICallbackUpdate
    {
        private WcfLocationUpdate mUpdate;

        public LocationUpdateCallback(WcfLocationUpdate update)
        {
            mUpdate = update;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            return callback => callback.OnLocationUpdated(mUpdate);
        }

        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            return callback => callback.OnLocationUpdated(mUpdate);
        }

        public string LogInfo()
        {
            return GetType().Name;
        }
    }
}
