/*
 * Wraps a location template update for both admin and device clients. Each Get method returns a
 * delegate that forwards the stored update to OnLocationTemplateUpdated when invoked against a
 * callback.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
    public class LocationTemplateUpdateCallback : ICallbackUpdate
    {
        private WcfTemplateUpdate mUpdate;

        public LocationTemplateUpdateCallback(WcfTemplateUpdate update)
        {
            mUpdate = update;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            return callback => callback.OnLocationTemplateUpdated(mUpdate);
        }

        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            return callback => callback.OnLocationTemplateUpdated(mUpdate);
        }

        public string LogInfo()
        {
            return GetType().Name;
        }
    }
}
