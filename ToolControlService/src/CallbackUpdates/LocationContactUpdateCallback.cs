/*
 * Wraps an id relation describing a location contact change for both admin and device clients.
 * Each Get method returns a delegate that calls OnLocationContactUpdated with that relation when
 * it is run against a callback.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
    public class LocationContactUpdateCallback : ICallbackUpdate
    {
        private WcfIdRelation mUpdate;

        public LocationContactUpdateCallback(WcfIdRelation update)
        {
            mUpdate = update;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            return callback => callback.OnLocationContactUpdated(mUpdate);
        }

        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            return callback => callback.OnLocationContactUpdated(mUpdate);
        }

        public string LogInfo()
        {
            return GetType().Name;
        }
    }
}
