/*
 * Wraps ReportUpdater. A saved report produces a ReportUpdateCallback and no pending update.
 */
using System;
using ToolControlDatabase.UpdateManagers;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class ReportServiceUpdater : AbstractServiceUpdater
    {
        private WcfReport mUpdate;

        public ReportServiceUpdater(WcfReport update) : base(new ReportUpdater(update, true))
        {
            mUpdate = update;
        }

        protected override ICallbackUpdate GetPrimaryCallback() => new ReportUpdateCallback(mUpdate);

        /// <summary>
        /// Returns null, so no pending-update record is produced for reports.
        /// </summary>
        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime) => null;
    }
}
