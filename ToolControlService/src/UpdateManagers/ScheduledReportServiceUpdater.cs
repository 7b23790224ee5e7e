/*
 * Wraps ScheduledReportUpdater. After saving, it publishes ScheduledReportUpdatedEvent with the
 * report's Id so other parts of the service can react, and it creates no pending update.
 */
using Microsoft.Practices.Composite.Events;
using System;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.UpdateManagers;
using ToolControlService.CallbackUpdates;
using static ToolControlService.ServiceEvents;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class ScheduledReportServiceUpdater : AbstractServiceUpdater
    {
        private WcfScheduledReport mUpdate;

        public ScheduledReportServiceUpdater(WcfScheduledReport update) : base(new ScheduledReportUpdater(update, true))
        {
            mUpdate = update;
        }

        protected override ICallbackUpdate GetPrimaryCallback() => new ScheduledReportUpdateCallback(mUpdate);

        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime) => null;

        /// <summary>
        /// Unlike most overrides here, this does not call base.PerformSpecialTasks, and it uses
        /// eventAggregator directly.
        /// </summary>
        protected override void PerformSpecialTasks(IEventAggregator eventAggregator, LogInfo info)
        {
            eventAggregator.GetEvent<ScheduledReportUpdatedEvent>().Publish(mUpdate.Id);
        }
    }
}
