/*
 * Wraps a profiles-granting update for both admin and device clients. The delegates from
 * GetAdminUpdate and GetDeviceUpdate both forward the stored update to OnProfilesGrantingUpdated
 * on the callback they are run against.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
    public class ProfilesGrantingUpdateCallback : ICallbackUpdate
    {
        private WcfProfilesGrantingUpdate mUpdate;

        public ProfilesGrantingUpdateCallback(WcfProfilesGrantingUpdate update)
        {
            mUpdate = update;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            return callback => callback.OnProfilesGrantingUpdated(mUpdate);
        }

        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            return callback => callback.OnProfilesGrantingUpdated(mUpdate);
        }

        public string LogInfo()
        {
            return GetType().Name;
        }
    }
}
