/*
 * Runs a customization change through the shared update flow and queues a pending update for
 * active devices, but offers no primary callback of its own.
 */
using ToolControlDatabase.UpdateManagers;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;
using ToolControlSystem.Wcf;
using System;

namespace ToolControlService.UpdateManagers
{
    public class CustomizationServiceUpdater : AbstractServiceUpdater
    {
        private readonly WcfCustomizationUpdate mUpdate;

        #region Constructors
        //----------------------------------------------------------------------
        public CustomizationServiceUpdater( WcfCustomizationUpdate update )
            : base( new CustomizationUpdater( update, true ) )
        {
            mUpdate = update;
        }

        //----------------------------------------------------------------------
        #endregion // Constructors

        #region Protected Overrides
        //----------------------------------------------------------------------
        protected override ICallbackUpdate GetPrimaryCallback()
        {
            // With no primary callback, the only callback the base flow can add is the event-log
            // one, and only when logs were produced.
            return null;
        }

        //----------------------------------------------------------------------
        protected override WcfPendingUpdate GetPendingUpdate( DateTime updateTime )
        {
            // Keyed by the ID of the nested Customization rather than by anything on the update
            // wrapper, and stamped with the log time.
            return new WcfPendingUpdate( Enums.PendingUpdateTypes.Customization, mUpdate.Customization.ID, updateTime );
        }

        //----------------------------------------------------------------------
        #endregion // Protected Overrides
    }
}
