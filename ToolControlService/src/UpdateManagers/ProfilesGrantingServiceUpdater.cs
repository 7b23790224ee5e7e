/*
 * Wraps ProfilesGrantingUpdater, passing false where most other updaters here pass true. Its
 * pending update is keyed by the ProfileId of the granting update rather than by an Id of its own.
 */
using System;
using ToolControlDatabase.UpdateManagers;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class ProfilesGrantingServiceUpdater : AbstractServiceUpdater
    {
        private WcfProfilesGrantingUpdate mUpdate;

        public ProfilesGrantingServiceUpdater(WcfProfilesGrantingUpdate update) : base(new ProfilesGrantingUpdater(update, false))
        {
            mUpdate = update;
        }

        protected override ICallbackUpdate GetPrimaryCallback() => new ProfilesGrantingUpdateCallback(mUpdate);

        /// <summary>
        /// ProfileId is used as the key, so every grant change for one profile maps to the same id.
        /// </summary>
        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime) => new WcfPendingUpdate(PendingUpdateTypes.ProfilesGranting, mUpdate.ProfileId, updateTime);
    }
}
