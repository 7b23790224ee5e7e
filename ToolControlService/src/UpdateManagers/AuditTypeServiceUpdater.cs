/*
 * Adapts an audit type change to the shared service update flow. The base class runs
 * AuditTypeUpdater against the database. This class then supplies a pending update for active
 * devices and a callback that carries the same update object.
 */
using ToolControlDatabase.UpdateManagers;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;
using ToolControlSystem.Wcf;
using System;

namespace ToolControlService.UpdateManagers
{
    public class AuditTypeServiceUpdater : AbstractServiceUpdater
    {
        private readonly WcfAuditTypeUpdate mUpdate;

        #region Constructors
        //----------------------------------------------------------------------
        public AuditTypeServiceUpdater( WcfAuditTypeUpdate update )
            : base( new AuditTypeUpdater( update, true ) )
        {
            mUpdate = update;
        }

        //----------------------------------------------------------------------
        #endregion // Constructors

        protected override ICallbackUpdate GetPrimaryCallback()
        {
            return new AuditTypeUpdateCallback( mUpdate );
        }

        #region Protected Overrides
        //----------------------------------------------------------------------
        protected override WcfPendingUpdate GetPendingUpdate( DateTime updateTime )
        {
            // Keyed by the audit type's Id and stamped with the log time that the base class
            // passes in, so the pending entry is dated before the change logs written after it.
            return new WcfPendingUpdate( Enums.PendingUpdateTypes.AuditType, mUpdate.AuditType.Id, updateTime );
        }

        //----------------------------------------------------------------------
        #endregion // Protected Overrides
    }
}
