/*
 * Wraps MaintenanceTypeUpdater so that saving a maintenance type produces a
 * MaintenanceTypeCallback and a MaintenanceType pending update keyed by its Id.
 */
using System;
using ToolControlDatabase.UpdateManagers;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class MaintenanceTypeServiceUpdater : AbstractServiceUpdater
    {
        private readonly WcfMaintenanceType mUpdate;

        public MaintenanceTypeServiceUpdater(WcfMaintenanceType update) : base(new MaintenanceTypeUpdater(update, true))
        {
            mUpdate = update;
        }

        protected override ICallbackUpdate GetPrimaryCallback() => new MaintenanceTypeCallback(mUpdate);

        /// <summary>
        /// The Id is read when the pending update is built, not when the object is constructed.
        /// </summary>
        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime) => new WcfPendingUpdate(PendingUpdateTypes.MaintenanceType, mUpdate.Id, updateTime);
    }
}
