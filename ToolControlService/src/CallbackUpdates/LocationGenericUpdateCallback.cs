/*
 * Wraps a generic location update for both admin and device clients. The delegates from
 * GetAdminUpdate and GetDeviceUpdate both pass the stored update to OnLocationGenericUpdate on the
 * callback they are given.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
    public class LocationGenericUpdateCallback : ICallbackUpdate
    {
        private WcfLocationGeneric mUpdate;

        public LocationGenericUpdateCallback(WcfLocationGeneric update)
        {
            mUpdate = update;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            return callback => callback.OnLocationGenericUpdate(mUpdate);
        }

        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            return callback => callback.OnLocationGenericUpdate(mUpdate);
        }

        public string LogInfo()
        {
            return GetType().Name;
        }
    }
}
