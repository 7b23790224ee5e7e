/*
 * Wraps a verification update for the service layer, supplying the callback sent for it and a
 * pending update record.
 */
using System;
using ToolControlDatabase.UpdateManagers;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class VerificationServiceUpdater : AbstractServiceUpdater
    {
        readonly WcfVerificationUpdate mUpdate;
        public VerificationServiceUpdater(WcfVerificationUpdate update) :
            base(new VerificationUpdater(update, true))
        {
            mUpdate = update;
        }

        protected override ICallbackUpdate GetPrimaryCallback()
        {
            return new VerificationUpdateCallback(mUpdate);
        }

        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
        {
            // Keyed by the Id of the nested Verification and the time passed in.
            return new WcfPendingUpdate(PendingUpdateTypes.kVerification, mUpdate.Verification.Id, updateTime);
        }
    }
}
