using System;
using System.Collections.Generic;


using ToolControlDatabase.UpdateManagers;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;
using ToolControlSystem.Wcf;




namespace ToolControlService.UpdateManagers
{



    /// <summary>
    /// Specialized service updater class for event log updatees.
    /// Performs updates by delegating to a ToolControlDatabase updater, and optionally returns a callback.
    /// </summary>
    public class EventLogServiceUpdater : AbstractServiceUpdater
    {
        private List<WcfEventLog> mUpdate;

        public EventLogServiceUpdater( List<WcfEventLog> update )
            : base( new EventLogUpdater( update ) )
        {
            // Kept, but unused; this updater queues nothing and sends no callback.
            mUpdate = update;
        }

        protected override ICallbackUpdate GetPrimaryCallback()
        {
            return null;
        }

        protected override WcfPendingUpdate GetPendingUpdate( DateTime updateTime )
        {
            return null;
        }
    }
}
