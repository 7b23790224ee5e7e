/*
 * Wraps LocationTemplateUpdater for the service. It builds a template callback from the update and
 * a LocationTemplate pending update keyed by the template's Id.
 */
using System;
using ToolControlDatabase.UpdateManagers;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class LocationTemplateServiceUpdater : AbstractServiceUpdater
    {
        private WcfTemplateUpdate mUpdate;

        public LocationTemplateServiceUpdater(WcfTemplateUpdate update) : base(new LocationTemplateUpdater(update, true))
        {
            mUpdate = update;
        }

        protected override ICallbackUpdate GetPrimaryCallback() => new LocationTemplateUpdateCallback(mUpdate);

        /// <summary>
        /// The pending update uses the template Id stamped with the given update time.
        /// </summary>
        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime) => new WcfPendingUpdate(PendingUpdateTypes.LocationTemplate, mUpdate.Id, updateTime);
    }
}
