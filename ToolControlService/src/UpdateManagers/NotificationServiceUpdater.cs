/*
 * Wraps NotificationUpdater. Saving a notification raises a NotificationsUpdateCallback but never
 * creates a pending update.
 */
using System;
using ToolControlDatabase.UpdateManagers;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class NotificationServiceUpdater : AbstractServiceUpdater
    {
        private WcfNotificationUpdate mUpdate;

        public NotificationServiceUpdater(WcfNotificationUpdate update) : base(new NotificationUpdater(update, true))
        {
            mUpdate = update;
        }

        protected override ICallbackUpdate GetPrimaryCallback() => new NotificationsUpdateCallback(mUpdate);

        /// <summary>
        /// Returns null, so no pending-update record is created for notifications.
        /// </summary>
        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime) => null;
    }
}
