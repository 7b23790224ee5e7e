/*
 * Packages a notification update for admin clients only. GetAdminUpdate returns a delegate calling
 * OnNotificationsUpdated, while GetDeviceUpdate throws NotSupportedException, so callers must not
 * request a device delegate from it.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
    public class NotificationsUpdateCallback : ICallbackUpdate
    {
        private WcfNotificationUpdate mUpdate;

        public NotificationsUpdateCallback(WcfNotificationUpdate update)
        {
            mUpdate = update;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            return callback => callback.OnNotificationsUpdated(mUpdate);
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
