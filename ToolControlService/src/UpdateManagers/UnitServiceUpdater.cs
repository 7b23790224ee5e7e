/*
 * Wraps a unit update for the service layer, supplying the callback sent for it and a pending
 * update record.
 */
using ToolControlDatabase.UpdateManagers;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using System;

namespace ToolControlService.UpdateManagers
{
    public class UnitServiceUpdater : AbstractServiceUpdater
    {
        WcfUnit mUpdate;
        public UnitServiceUpdater(WcfUnit update) :
            base(new UnitUpdater(update, true))
        {
            mUpdate = update;
        }

        protected override ICallbackUpdate GetPrimaryCallback()
        {
            return new UnitUpdateCallback(mUpdate);
        }

        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
        {
            // Keyed by the unit's Id and the time passed in.
            return new WcfPendingUpdate(PendingUpdateTypes.kUnit, mUpdate.Id, updateTime);
        }
    }
}
