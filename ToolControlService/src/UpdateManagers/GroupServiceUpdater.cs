/*
 * Wraps a group update for the service layer, supplying the callback sent for it and a pending
 * update record.
 */
using ToolControlDatabase.UpdateManagers;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using System;

namespace ToolControlService.UpdateManagers
{
    public class GroupServiceUpdater : AbstractServiceUpdater
    {
        readonly WcfGroupUpdate mUpdate;
        public GroupServiceUpdater(WcfGroupUpdate update) :
            base(new GroupUpdater(update, true))
        {
            mUpdate = update;
        }

        protected override ICallbackUpdate GetPrimaryCallback()
        {
            return new GroupUpdateCallback(mUpdate);
        }

        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
        {
            // Keyed by the group's Id and the time passed in.
            return new WcfPendingUpdate(PendingUpdateTypes.kGroup, mUpdate.Group.Id, updateTime);
        }
    }
}
