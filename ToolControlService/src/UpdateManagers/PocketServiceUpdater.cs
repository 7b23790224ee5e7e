/*
 * Wraps PocketUpdater for a single pocket. It sends a PocketUpdateCallback and turns off device
 * pending updates.
 */
using System;
using ToolControlDatabase.UpdateManagers;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class PocketServiceUpdater : AbstractServiceUpdater
    {
        private readonly WcfPocket mUpdate;

        public PocketServiceUpdater(WcfPocket update) : base(new PocketUpdater(update, true, false))
        {
            mUpdate = update;
        }

        /// <summary>
        /// Overridden to false, and GetPendingUpdate below returns null as well.
        /// </summary>
        public override bool GeneratesDevicePendingUpdates => false;

        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime) => null;

        protected override ICallbackUpdate GetPrimaryCallback() => new PocketUpdateCallback(mUpdate);
    }
}
