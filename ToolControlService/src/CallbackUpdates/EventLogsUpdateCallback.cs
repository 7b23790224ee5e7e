/*
 * Packages an array of event logs for admin clients only. GetAdminUpdate returns a delegate that
 * forwards the whole array, and GetDeviceUpdate throws NotSupportedException, so callers must
 * never ask this update for a device delegate.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
    public class EventLogsUpdateCallback : ICallbackUpdate
    {
        private WcfEventLog[] mUpdates;

        public EventLogsUpdateCallback(WcfEventLog[] updates)
        {
            mUpdates = updates;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            return callback => callback.OnEventLogsUpdated(mUpdates);
        }

        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            throw new NotSupportedException();
        }

        public string LogInfo()
        {
            return GetType().Name;
        }
    }
}
