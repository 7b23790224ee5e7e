/*
 * Wraps ProfileUpdater. It sends a profile callback and a Profile pending update keyed by Id, and
 * it can report the profile's Id to an optional callback after the update is saved.
 */
using System;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.UpdateManagers;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Microsoft.Practices.Composite.Events;

namespace ToolControlService.UpdateManagers
{
    public class ProfileServiceUpdater : AbstractServiceUpdater
    {
        private WcfProfile mUpdate;
        private readonly Action<int> mIdUpdateCallback;

        public ProfileServiceUpdater(WcfProfile update, Action<int> idUpdateCallback = null) : base(new ProfileUpdater(update, true))
        {
            mUpdate = update;
            // May be null, in which case the Id report is skipped.
            mIdUpdateCallback = idUpdateCallback;
        }

        protected override ICallbackUpdate GetPrimaryCallback() => new ProfileUpdateCallback(mUpdate);

        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime) => new WcfPendingUpdate(PendingUpdateTypes.Profile, mUpdate.Id, updateTime);

        protected override void PerformSpecialTasks(IEventAggregator eventAggregator, LogInfo info)
        {
            // Reads mUpdate.Id when this task runs rather than at construction, then continues
            // with the base tasks.
            mIdUpdateCallback?.Invoke(mUpdate.Id);
            
            base.PerformSpecialTasks(eventAggregator, info);
        }
    }
}
