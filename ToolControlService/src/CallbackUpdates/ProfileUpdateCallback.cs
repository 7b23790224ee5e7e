/*
 * Wraps a profile update for both admin and device clients. Each Get method returns a delegate
 * that calls OnProfileUpdated with the stored profile.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
    public class ProfileUpdateCallback : ICallbackUpdate
    {
        private WcfProfile mUpdate;

        public ProfileUpdateCallback(WcfProfile update)
        {
            mUpdate = update;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            return callback => callback.OnProfileUpdated(mUpdate);
        }

        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            return callback => callback.OnProfileUpdated(mUpdate);
        }

        public string LogInfo()
        {
            return GetType().Name;
        }
    }
}
