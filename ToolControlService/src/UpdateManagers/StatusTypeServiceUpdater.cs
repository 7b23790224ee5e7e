/*
 * Wraps StatusTypeUpdater. A saved status type produces a StatusTypeUpdateCallback and a
 * StatusType pending update keyed by its Id.
 */
using System;
using ToolControlDatabase.UpdateManagers;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class StatusTypeServiceUpdater : AbstractServiceUpdater
    {
        private WcfStatusType mUpdate;

        public StatusTypeServiceUpdater(WcfStatusType update) : base(new StatusTypeUpdater(update, true))
        {
            mUpdate = update;
        }

        protected override ICallbackUpdate GetPrimaryCallback() => new StatusTypeUpdateCallback(mUpdate);

        /// <summary>
        /// The Id is read from the stored update each time a pending update is built.
        /// </summary>
        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime) => new WcfPendingUpdate(PendingUpdateTypes.StatusType, mUpdate.Id, updateTime);
    }
}
