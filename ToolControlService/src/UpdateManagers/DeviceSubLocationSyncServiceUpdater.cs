/*
 * Adds sub-locations reported by a device under a service location, but only when none of them
 * clashes with an existing tag or customer id. Both clash checks run over the whole list and mark
 * each offending sub-location, so every conflict shows on the same update object; any conflict
 * ends the update before a single location is written. Otherwise each sub-location goes to a
 * LocationServiceUpdater in list order, with parent links resolved through the device's local ids,
 * and their callbacks are gathered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Practices.Composite.Events;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class DeviceSubLocationSyncServiceUpdater : IServiceUpdateManager
    {
        private WcfDeviceSubLocationSyncInfo mUpdate;
        private readonly IUserDefinedFieldCacheProvider mUdfCache;

        public List<ICallbackUpdate> Callbacks { get; } = new List<ICallbackUpdate>();

        public DeviceSubLocationSyncServiceUpdater( WcfDeviceSubLocationSyncInfo update, IUserDefinedFieldCacheProvider udfCache )
        {
            mUdfCache = udfCache;
            mUpdate = update;
        }

        public bool AlwaysWriteLogs { get { return true; } }

        public bool GeneratesDevicePendingUpdates { get { return true; } }

        public void ManageUpdate( LogInfo logInfo, IEventAggregator eventAggregator = null )
        {
            //Check sub location tags--the ones we got from the device--for
            //conflicts with existing location tags.  If there is a conflict
            //do NOT add any sub locations.
            var existingLocations = new WcfLocationGetter( logInfo.DbConnection ).FilterByAncestorLocationIdOrderedByDescDepth( mUpdate.LocationId, false );
            // The existing sub-locations are only counted for this log message.
            Common.Log.Write( string.Format( "Found {0} active sub locations for location Id {1}",
                                             existingLocations.Count,
                                             mUpdate.LocationId ) );
            bool tagConflictFound = false;
            var tagDb = new TagDb( logInfo.DbConnection );

            // Sub-locations without a tag are not checked, and the loop does not stop at the first
            // conflict, so every clashing tag is flagged.
            foreach( var subLocation in mUpdate.SubLocations.Where( sl => sl.LocationUpdate.Location.Tag != null ) )
            {
                var existingTag = tagDb.GetByTag(subLocation.LocationUpdate.Location.Tag);
                if( existingTag != null )
                {
                    Common.Log.Write( Common.Log.Type.Error, string.Format( "Tag conflict detected for location id {0} tag {1}", subLocation.LocationUpdate.Location.Id, subLocation.LocationUpdate.Location.Tag ) );
                    tagConflictFound = true;
                    subLocation.TagConflict = true;
                }
            }

            bool customerIdConflictFound = false;
            foreach (var subLocation in mUpdate.SubLocations.Where(sl => sl.LocationUpdate.Location.CustomerId != null))
            {
                // A new getter per sub-location; any location already holding the customer id
                // counts as a conflict.
                WcfLocation conflictLocation = new WcfLocationGetter(logInfo.DbConnection).GetByCustomerId(subLocation.LocationUpdate.Location.CustomerId);
                if (conflictLocation != null)
                {
                    Common.Log.Write( Common.Log.Type.Error, string.Format( "$CustomerId conflict detected for location id {0} cId {1} already in use by {2}", subLocation.LocationUpdate.Location.Id, subLocation.LocationUpdate.Location.CustomerId, conflictLocation.DisplayName ) );
                    customerIdConflictFound = true;
                    subLocation.CustomerIdConflict = true;
                }
            }

            if (tagConflictFound || customerIdConflictFound)
            {
                // All or nothing: with any conflict no location is added and Callbacks stays
                // empty.
                return;
            }

            foreach( var subLocation in mUpdate.SubLocations )
            {
                var serviceLocationUpdate = subLocation.LocationUpdate;
                serviceLocationUpdate.Location.Id = -1;
                // The parent is found by the device's local ids; when no sub-location has the
                // matching local id, ParentId keeps the value the device sent.
                var parentLocation =
                    mUpdate.SubLocations.FirstOrDefault( sl => sl.LocalLocationId == subLocation.LocalParentId );
                if( parentLocation != null )
                {
                    // Takes the parent's Id as it stands now: a parent earlier in the list has
                    // already been through its updater, while a later one still holds the Id the
                    // device sent.
                    subLocation.LocationUpdate.ParentId = parentLocation.LocationUpdate.Location.Id;
                }
                var locationUpdater = new LocationServiceUpdater(serviceLocationUpdate, mUdfCache);
                // Called without the event aggregator.
                locationUpdater.ManageUpdate(logInfo);
                Callbacks.AddRange( locationUpdater.Callbacks );
            }
        }

        public string GetUpdateType()
        {
            return "DeviceSubLocationSyncServiceUpdater";
        }

        public string GetUpdateInfo()
        {
            return String.Empty;
        }

        public string GetPreviousInfo()
        {
            return String.Empty;
        }

        public List<ValidationError> Validate( LogInfo logInfo )
        {
            return new List<ValidationError>(0);
        }
    }
}
