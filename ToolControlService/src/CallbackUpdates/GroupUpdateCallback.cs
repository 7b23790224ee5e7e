/*
 * Wraps a group update for both admin and device clients. Each Get method returns a delegate that
 * forwards the same readonly update to OnGroupUpdated; LogInfo reports just the runtime class
 * name.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
    public class GroupUpdateCallback : ICallbackUpdate
    {
        private readonly WcfGroupUpdate mUpdate;

        public GroupUpdateCallback(WcfGroupUpdate update)
        {
            mUpdate = update;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            return callback => callback.OnGroupUpdated(mUpdate);
        }

        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            return callback => callback.OnGroupUpdated(mUpdate);
        }

        public string LogInfo()
        {
            return GetType().Name;
        }
    }
}
