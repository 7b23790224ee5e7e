/*
 * Wraps ShiftUpdater. A saved shift produces a ShiftUpdateCallback and a Shift pending update
 * keyed by the shift's Id.
 */
using System;
using ToolControlDatabase.UpdateManagers;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class ShiftServiceUpdater : AbstractServiceUpdater
    {
        private WcfShift mUpdate;

        public ShiftServiceUpdater(WcfShift update) : base(new ShiftUpdater(update, true))
        {
            mUpdate = update;
        }

        protected override ICallbackUpdate GetPrimaryCallback() => new ShiftUpdateCallback(mUpdate);

        /// <summary>
        /// The pending update pairs the Shift type with mUpdate.Id and the given time.
        /// </summary>
        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime) => new WcfPendingUpdate(PendingUpdateTypes.Shift, mUpdate.Id, updateTime);
    }
}
