/*
 * Wraps a status type record for both admin and device clients. The delegates from GetAdminUpdate
 * and GetDeviceUpdate each pass the stored record to OnStatusTypeUpdated on the callback they are
 * given.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
    public class StatusTypeUpdateCallback : ICallbackUpdate
    {
        private WcfStatusType mUpdate;

        public StatusTypeUpdateCallback(WcfStatusType update)
        {
            mUpdate = update;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            return callback => callback.OnStatusTypeUpdated(mUpdate);
        }

        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            return callback => callback.OnStatusTypeUpdated(mUpdate);
        }

        public string LogInfo()
        {
            return GetType().Name;
        }
    }
}
