/*
 * Adds or deletes a personal tool, depending on isDeleting, through PersonalToolUpdater. It
 * supplies neither a callback nor a pending update.
 */
using System;
using ToolControlDatabase.UpdateManagers;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class PersonalToolServiceUpdater : AbstractServiceUpdater
    {
        public PersonalToolServiceUpdater(WcfPersonalTool update, bool isDeleting) : base(new PersonalToolUpdater(update, isDeleting))
        {
        }

        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime) => null;

        protected override ICallbackUpdate GetPrimaryCallback() => null;
    }
}
