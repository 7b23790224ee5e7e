/*
 * Wraps a tracking bag add or delete for the service layer, sending no callback and recording no
 * pending update.
 */
using ToolControlDatabase.UpdateManagers;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using System;

namespace ToolControlService.UpdateManagers
{
    public class TrackingBagServiceUpdater : AbstractServiceUpdater
    {
        public TrackingBagServiceUpdater(string bagTag, bool isDeleting) :
            base(new TrackingBagUpdater(bagTag, isDeleting))
        {
        }

        /// <summary>
        /// The cast holds because the constructor always hands the base a TrackingBagUpdater.
        /// </summary>
        public int TrackingBagId => ((TrackingBagUpdater)mUpdater).TrackingBagId;

        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime)
        {
            // Null stands for no pending update for this kind of change.
            return null;
        }

        protected override ICallbackUpdate GetPrimaryCallback()
        {
            return null;
        }
    }
}
