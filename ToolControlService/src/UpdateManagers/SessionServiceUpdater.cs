/*
 * Wraps SessionUpdater. Sessions produce neither a callback nor a pending update.
 */
using System;
using ToolControlDatabase.UpdateManagers;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class SessionServiceUpdater : AbstractServiceUpdater
    {
        /// <summary>
        /// Only the session is passed to SessionUpdater, with no second argument.
        /// </summary>
        public SessionServiceUpdater(WcfSession update) : base(new SessionUpdater(update))
        {
        }

        protected override ICallbackUpdate GetPrimaryCallback() => null;

        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime) => null;
    }
}
