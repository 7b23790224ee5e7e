/*
 * Saves the service parameters together with a separately supplied SMTP password. It sends a
 * parameters callback and a ServiceParameters pending update. After the save, it publishes the
 * SMTP settings and the password as one tuple when SMTP parameters are present.
 */
using System;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.UpdateManagers;
using ToolControlService.CallbackUpdates;
using static ToolControlService.ServiceEvents;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Microsoft.Practices.Composite.Events;

namespace ToolControlService.UpdateManagers
{
    public class ServiceParameterServiceUpdater : AbstractServiceUpdater
    {
        private readonly WcfServiceParameters mUpdate;
        /// <summary>
        /// The password is kept apart from the parameters object and is used both by the updater
        /// and by the published event.
        /// </summary>
        private readonly string mSmtpPassword;

        public ServiceParameterServiceUpdater(WcfServiceParameters update, string smtpPassword) : base(new ServiceParameterUpdater(update, smtpPassword, true))
        {
            mUpdate = update;
            mSmtpPassword = smtpPassword;
        }

        protected override ICallbackUpdate GetPrimaryCallback() => new ParametersUpdateCallback(mUpdate);

        /// <summary>
        /// Uses 0 as the id instead of an entity id.
        /// </summary>
        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime) => new WcfPendingUpdate(PendingUpdateTypes.ServiceParameters, 0, updateTime);

        protected override void PerformSpecialTasks(IEventAggregator eventAggregator, LogInfo info)
        {
            // Without SMTP parameters, no event is published, but the base tasks still run.
            if (mUpdate.SmtpParams != null)
            {
                eventAggregator.GetEvent<SmtpParametersUpdatedEvent>().Publish((mUpdate.SmtpParams, mSmtpPassword));
            }

            base.PerformSpecialTasks(eventAggregator, info);
        }
    }
}
