/*
 * Saves a generic location record through a database updater, sends a
 * LocationGenericUpdateCallback carrying it, and queues a location config pending update keyed by
 * the record's Id at the given time.
 */
using System;
using ToolControlDatabase.UpdateManagers;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class LocationGenericServiceUpdater : AbstractServiceUpdater
    {
        private WcfLocationGeneric mUpdate;

        public LocationGenericServiceUpdater( WcfLocationGeneric update ) : base( new LocationGenericUpdater( update, true ) )
        {
            mUpdate = update;
        }

        protected override ICallbackUpdate GetPrimaryCallback()
        {
            return new LocationGenericUpdateCallback( mUpdate );
        }

        protected override WcfPendingUpdate GetPendingUpdate( DateTime updateTime )
        {
            return new WcfPendingUpdate( PendingUpdateTypes.pupLocationConfig, mUpdate.Id, updateTime );
        }
    }
}
