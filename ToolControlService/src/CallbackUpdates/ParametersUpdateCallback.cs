/*
 * Wraps the service parameters so they can be sent to both admin and device clients. Each Get
 * method returns a delegate that passes the stored parameters to OnParametersUpdated.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
    public class ParametersUpdateCallback : ICallbackUpdate
    {
        private WcfServiceParameters mUpdate;

        public ParametersUpdateCallback(WcfServiceParameters update)
        {
            mUpdate = update;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            return callback => callback.OnParametersUpdated(mUpdate);
        }

        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            return callback => callback.OnParametersUpdated(mUpdate);
        }

        public string LogInfo()
        {
            return GetType().Name;
        }
    }
}
