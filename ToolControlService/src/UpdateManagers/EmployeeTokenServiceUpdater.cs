using System;


using ToolControlDatabase.UpdateManagers;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Wcf;




namespace ToolControlService.UpdateManagers
{
    /// <summary>
    /// Specialized service updater class for employee token updatees.
    /// Performs updates by delegating to a ToolControlDatabase updater, and optionally returns a callback.
    /// </summary>
    public class EmployeeTokenServiceUpdater : AbstractServiceUpdater
    {

        public EmployeeTokenServiceUpdater( WcfEmployeeToken update ) : base( new EmployeeTokenUpdater( update ) )
        {}

        /// <summary>
        /// Employee tokens never queue a pending update and never notify clients.
        /// </summary>
        protected override WcfPendingUpdate GetPendingUpdate( DateTime updateTime )
        {
            return null;
        }

        protected override ICallbackUpdate GetPrimaryCallback()
        {
            return null;
        }
    }
}
