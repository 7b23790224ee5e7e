/*
 * Wraps an array of location closure rows describing the location tree for both admin and device
 * clients. The same array is forwarded to OnLocationTreeUpdated by the delegate from each Get
 * method.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
    public class LocationTreeUpdateCallback : ICallbackUpdate
    {
        private WcfLocationClosure[] mUpdate;

        public LocationTreeUpdateCallback(WcfLocationClosure[] update)
        {
            mUpdate = update;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            return callback => callback.OnLocationTreeUpdated(mUpdate);
        }

        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            return callback => callback.OnLocationTreeUpdated(mUpdate);
        }

        public string LogInfo()
        {
            return GetType().Name;
        }
    }
}
