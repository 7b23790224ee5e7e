/*
 * Wraps a list of default tool changes for the shared update flow. DefaultToolUpdater writes them
 * to the database, and this class supplies the callback.
 */
using ToolControlDatabase.UpdateManagers;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;
using ToolControlSystem.Wcf;
using System;
using System.Collections.Generic;

namespace ToolControlService.UpdateManagers
{
    public class DefaultToolServiceUpdater : AbstractServiceUpdater
    {
        private readonly List<WcfDefaultTool> mUpdateList;

        #region Constructors
        //----------------------------------------------------------------------
        public DefaultToolServiceUpdater( List<WcfDefaultTool> updateList )
            : base( new DefaultToolUpdater( updateList, true ) )
        {
            mUpdateList = updateList;
        }

        //----------------------------------------------------------------------
        #endregion // Constructors


        #region Protected Overrides
        //----------------------------------------------------------------------
        protected override ICallbackUpdate GetPrimaryCallback()
        {
            // The callback gets the same list that was given to the updater, plus an empty
            // pending-update list created with capacity zero, since nothing is added to it here.
            return new DefaultToolUpdateCallback( mUpdateList, new List<WcfPendingUpdate>( 0 ) );
        }

        //----------------------------------------------------------------------
        protected override WcfPendingUpdate GetPendingUpdate( DateTime updateTime )
        {
            // Returning null makes the base flow skip PendingUpdateDb entirely for default tool
            // changes.
            return null;
        }

        //----------------------------------------------------------------------
        #endregion // Protected Overrides
    }
}
