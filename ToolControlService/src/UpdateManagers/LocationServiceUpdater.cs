/*
 * Applies an edit to one location and, when that edit deactivates a location of certain types,
 * also deactivates every location found beneath it. GetSubUpdates builds that list of child
 * updates once and caches it, so Validate and ManageUpdate work on the same objects. ManageUpdate
 * writes the child updates first, in the order the getter returned them, each through its own
 * LocationUpdater, and then the main update unless OperateOnSubLocationsOnly is set.
 * mCurrentUpdate records which update is being written, because the callback and pending-update
 * overrides read it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Getters;
using ToolControlDatabase.UpdateManagers;
using ToolControlDatabase.Validators;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Microsoft.Practices.Composite.Events;

namespace ToolControlService.UpdateManagers
{
    public class LocationServiceUpdater : AbstractServiceUpdater
    {
        private readonly WcfLocationUpdate mUpdate;
        /// <summary>
        /// Null until GetSubUpdates first runs; after that it holds the cached list, which may be
        /// empty.
        /// </summary>
        private List<WcfLocationUpdate> mSubUpdates;
        private readonly IUserDefinedFieldCacheProvider mUdfCache;
        /// <summary>
        /// Set before each write so GetPrimaryCallback and GetPendingUpdate describe the location
        /// being written at that moment. After ManageUpdate it holds the last update written.
        /// </summary>
        private WcfLocationUpdate mCurrentUpdate;

        public LocationServiceUpdater(WcfLocationUpdate update, IUserDefinedFieldCacheProvider udfCache) : base(new LocationUpdater(update, true, udfCache))
        {
            mUpdate = update;
            mUdfCache = udfCache;
        }

        /// <summary>
        /// The list is built only on the first call, so later calls return the same list even if
        /// they pass a different connection. It stays empty when Location is null, is not being
        /// deactivated, or has a type for which the switch below returns false.
        /// </summary>
        private List<WcfLocationUpdate> GetSubUpdates(System.Data.Common.DbConnection dbconnection)
        {
            if (mSubUpdates == null)
            {
                mSubUpdates = new List<WcfLocationUpdate>();

                if ((mUpdate.Location?.Deactivated ?? false) &&
                    DoesDeactivatingLocationTypeRequireSubTypeUpdates(mUpdate.Location.LocationType))
                {
                    var getter = new WcfLocationGetter(dbconnection);
                    var subLocs = getter.FilterByAncestorLocationIdOrderedByDescDepth(mUpdate.Location.Id, false);
                    // Sets the flag on the loaded child records so that each child update is
                    // itself a deactivation.
                    subLocs.ForEach(loc => { loc.Deactivated = true; });
                    mSubUpdates = subLocs.Select(loc => new WcfLocationUpdate { Location = loc }).ToList();
                }
            }

            return mSubUpdates;
        }

        /// <summary>
        /// Any LocationTypes value not listed here reaches default and throws, so each new enum
        /// member must be added to one of the two groups. For example, Shelf returns true and Area
        /// returns false.
        /// </summary>
        public static bool DoesDeactivatingLocationTypeRequireSubTypeUpdates(ToolControlSystem.Enums.LocationTypes locType)
        {
            switch (locType)
            {
                case ToolControlSystem.Enums.LocationTypes.Customer:
                case ToolControlSystem.Enums.LocationTypes.PartNumber:
                case ToolControlSystem.Enums.LocationTypes.Shelf:
                case ToolControlSystem.Enums.LocationTypes.ToolCrib:
                case ToolControlSystem.Enums.LocationTypes.DropOff:
                case ToolControlSystem.Enums.LocationTypes.FixtureStation:
                case ToolControlSystem.Enums.LocationTypes.AttendantConsole:
                case ToolControlSystem.Enums.LocationTypes.Kiosk:
                    return true;

                case ToolControlSystem.Enums.LocationTypes.Area:
                case ToolControlSystem.Enums.LocationTypes.Organization:
                case ToolControlSystem.Enums.LocationTypes.Company:
                case ToolControlSystem.Enums.LocationTypes.Department:
                case ToolControlSystem.Enums.LocationTypes.Section:
                case ToolControlSystem.Enums.LocationTypes.Easyid:
                case ToolControlSystem.Enums.LocationTypes.Wip:
                case ToolControlSystem.Enums.LocationTypes.Device:
                case ToolControlSystem.Enums.LocationTypes.Nest:
                case ToolControlSystem.Enums.LocationTypes.Node:
                    return false;

                default:
                    throw new NotImplementedException(locType.ToString());
            }
        }

        public override List<ValidationError> Validate(LogInfo logInfo)
        {
            // When only sub-locations are processed, the main update skips base validation and the
            // list starts empty.
            var retVal = (mUpdate.OperateOnSubLocationsOnly ? new List<ValidationError>() : base.Validate(logInfo));
            // The last argument is true only when the parent is being deactivated and its type
            // satisfies IsDevice.
            retVal.AddRange(GetSubUpdates(logInfo.DbConnection).SelectMany(u =>
                WcfLocationUpdateValidator.Validate(u, logInfo.DbConnection, true, (mUpdate.Location?.Deactivated ?? false) && mUpdate.Location.LocationType.IsDevice())));
            return retVal;
        }

        public override void ManageUpdate(LogInfo logInfo, IEventAggregator eventAggregator = null)
        {
            GetSubUpdates(logInfo.DbConnection).ForEach(u =>
            {
                mCurrentUpdate = u;
                ManageUpdate(new LocationUpdater(u, true, mUdfCache), logInfo, eventAggregator);
            });
            
            // If this flag is set and there are no child updates, nothing is written.
            if (!mUpdate.OperateOnSubLocationsOnly)
            {
                mCurrentUpdate = mUpdate;
                base.ManageUpdate(logInfo, eventAggregator);
            }
        }

        protected override ICallbackUpdate GetPrimaryCallback() => new LocationUpdateCallback(mCurrentUpdate);

        /// <summary>
        /// Child updates always carry a Location, so this works for both child and main writes.
        /// </summary>
        protected override WcfPendingUpdate GetPendingUpdate(DateTime updateTime) => new WcfPendingUpdate(PendingUpdateTypes.Location, mCurrentUpdate.Location.Id, updateTime);
    }
}
