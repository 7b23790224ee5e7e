/*
 * Feeds a certification change through the shared update flow, with CertificationUpdater doing the
 * database work and this class supplying the callback and pending update.
 */
using ToolControlDatabase.UpdateManagers;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;
using ToolControlSystem.Wcf;
using System;

namespace ToolControlService.UpdateManagers
{
    public class CertificationServiceUpdater : AbstractServiceUpdater
    {
        private WcfCertification mUpdate;

        #region Constructors
        //----------------------------------------------------------------------
        public CertificationServiceUpdater( WcfCertification update )
            : base( new CertificationUpdater( update, true ) )
        {
            mUpdate = update;
        }

        //----------------------------------------------------------------------
        #endregion // Constructors

        #region Protected Overrides
        //----------------------------------------------------------------------
        protected override ICallbackUpdate GetPrimaryCallback()
        {
            // The base flow requests this after the database and pending updates, so it is queued
            // ahead of any event-log callback.
            return new CertificationUpdateCallback( mUpdate );
        }

        //----------------------------------------------------------------------
        protected override WcfPendingUpdate GetPendingUpdate( DateTime updateTime )
        {
            // Marks the certification by its Id for active devices, using the log time so the
            // pending entry is dated before the change logs written next.
            return new WcfPendingUpdate( Enums.PendingUpdateTypes.Certification, mUpdate.Id, updateTime );
        }

        //----------------------------------------------------------------------
        #endregion // Protected Overrides
    }
}
