/*
 * Applies a list of battery records for one device location through BatteryUpdater and does
 * nothing more. Unlike the shared flow, it queues no pending updates, writes no change logs and
 * raises no callbacks. It also reports that logs need not always be written.
 */
using Microsoft.Practices.Composite.Events;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.UpdateManagers;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;
using ToolControlSystem.Wcf;
using System;
using System.Collections.Generic;

namespace ToolControlService.UpdateManagers
{
    public class BatteryServiceUpdater : AbstractServiceUpdater
    {
        #region Constructors
        //----------------------------------------------------------------------
        public BatteryServiceUpdater( List<WcfBattery> update, int deviceLocationId )
            : base( new BatteryUpdater( update, deviceLocationId ) )
        {}

        //----------------------------------------------------------------------
        #endregion // Constructors

        public override bool AlwaysWriteLogs
        {
            get { return false; }
        }

        #region Overrides
        //----------------------------------------------------------------------

        public override void ManageUpdate( LogInfo logInfo,
                                           IEventAggregator eventAggregator = null )
        {
            // Replaces the base flow entirely, so only the database update runs. The null pending
            // update and null callback below are therefore not used by this method.
            mUpdater.ManageUpdate( logInfo );
        }

        protected override WcfPendingUpdate GetPendingUpdate( DateTime updateTime )
        {
            return null;
        }

        protected override ICallbackUpdate GetPrimaryCallback()
        {
            return null;
        }


        //----------------------------------------------------------------------
        #endregion // Overrides
    }
}
