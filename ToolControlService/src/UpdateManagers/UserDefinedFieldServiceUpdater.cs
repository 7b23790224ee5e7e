/*
 * Wraps a user-defined field update for the service layer, supplying the callback sent for it and
 * a pending update record.
 */
using ToolControlDatabase.UpdateManagers;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using System;

namespace ToolControlService.UpdateManagers
{
    public class UserDefinedFieldServiceUpdater : AbstractServiceUpdater
    {
        readonly WcfUserDefinedField mUpdate;
        public UserDefinedFieldServiceUpdater(WcfUserDefinedField update) :
            base(new UserDefinedFieldUpdater(update, true))
        {
            mUpdate = update;
        }

        protected override ICallbackUpdate GetPrimaryCallback()
        {
            return new UserDefinedFieldUpdateCallback(mUpdate);
        }

        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
        {
            // Keyed by the field's ID and the time passed in.
            return new WcfPendingUpdate(PendingUpdateTypes.kUserDefinedField, mUpdate.ID, updateTime);
        }
    }
}
