/*
 * Lets API clients list, read, create, patch and deactivate locations. Each action builds local
 * functions (a permission lister, an Item loader that also reports the location id the request
 * acts on, and a Perform step) and hands them to the matching ApiControllerHelper method. In
 * Delete and Post the loader and the Perform step share a captured record, so Item has to run
 * before Perform. Writes never touch the database here: they wrap the location in a
 * WcfLocationUpdate and run a LocationServiceUpdater through SystemService.mMediator under the
 * requester id, after ApiValidatePostPatchOrDelete has checked that the location type may be
 * changed.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using ToolControlDatabase.DataObjects;
using ToolControlDatabase.Getters;
using ToolControlOperations.EventLog;
using ToolControlService.UpdateManagers;
using ToolControlService.Web_Service.Models;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Controllers
{
    [TokenAuthorizer]
    public class LocationsController : ApiController
    {
        [HttpGet, Route("api/locations")]
        public HttpResponseMessage Get(int offset = 0, int limit = 50, string includes = null, bool? deactivated = null,
            string customerId = null, int? templateId = null, int? locationType = null, int? locationId = null)
        {
            // Filtering and paging happen in LocationWithRelationshipInfoGetter.FilterBy, which
            // also returns the total match count through count, and each record is then wrapped in
            // an ApiLocation.
            List<ApiLocation> Selector(DbConnection dbConnection, int off, int lim, out int count) => new LocationWithRelationshipInfoGetter(dbConnection)
                .FilterBy(off, lim, out count, deactivated, customerId, templateId, locationType, locationId)
                .Select(twr => new ApiLocation(twr)).ToList();
            // Permissions.View is requested at the filtered location, or at the root location when
            // no locationId filter is given.
            return ApiControllerHelper.GetHelper(Request, offset, limit, Permissions.View, Selector, locationId ?? EventLog.ROOT_LOCATION_ID, includes);
        }

        [HttpGet]
        [Route("api/locations/{id}")]
        public HttpResponseMessage Get(int id, string includes = null)
        {
            ApiLocation Item(DbConnection dbConnection, out int locationId)
            {
                return GetItem(dbConnection, id, out locationId);
            }

            return ApiControllerHelper.GetHelper(Request, Permissions.View, Item, includes);
        }

        [Route("api/locations/{id}")]
        [HttpDelete]
        public HttpResponseMessage Delete(int id)
        {
            // Filled by Item and read later by PerformDelete, which needs the loaded record to
            // check its type and to build the response.
            LocationWithRelationshipInfo locationWithRelationshipInfo = null;
            List<Permissions> GetPermissions(WcfLocationUpdate update)
            {
                // Deleting needs the same add-or-remove permission for the location's type that
                // Post asks for when creating one.
                return new List<Permissions> { update.Location.LocationType.GetPermissionToAddOrRemoveLocationType() };
            }
            WcfLocationUpdate Item(DbConnection dbConnection, out int locationId)
            {
                locationWithRelationshipInfo = new LocationWithRelationshipInfoGetter(dbConnection)
                    .GetByPrimaryKey(id);
                // An unknown id returns null with location id -1, so no update object is built.
                if (locationWithRelationshipInfo == null)
                {
                    locationId = -1;
                    return null;
                }

                locationId = locationWithRelationshipInfo.Location.Id;
                // Deletion is soft: the location is marked deactivated and saved through the
                // normal location update instead of being removed.
                locationWithRelationshipInfo.Location.Deactivated = true;
                return new WcfLocationUpdate { Location = locationWithRelationshipInfo.Location };
            }
            object PerformDelete(WcfLocationUpdate update, int locationId, int requesterId)
            {
                // The type check runs only here, after the record is loaded, so a forbidden type
                // throws before the updater executes.
                ApiValidatePostPatchOrDelete(locationWithRelationshipInfo, "delete");
                LocationServiceUpdater mg = new LocationServiceUpdater(update, null);
                SystemService.mMediator.ExecuteUpdater(mg, requesterId);
                return new ApiLocation(locationWithRelationshipInfo);
            }

            return ApiControllerHelper.DeleteHelper(Request, GetPermissions, Item,
                PerformDelete);
        }

        [HttpPost, Route("api/locations")]
        public HttpResponseMessage Post(ModelWrapper<ApiLocation> location)
        {
            List<Permissions> GetPermissions(WcfLocationUpdate update)
            {
                return new List<Permissions> { update.Location.LocationType.GetPermissionToAddOrRemoveLocationType() };
            }
            LocationWithRelationshipInfo locationWithRelationshipInfo = null;
            WcfLocationUpdate Item(DbConnection dbConnection, out int locationId)
            {
                locationWithRelationshipInfo = location.Data.UpdateObject;
                // A new location must sit under a parent; a request without ParentId throws
                // CantCreateObj before any update is built.
                if (!locationWithRelationshipInfo.ParentId.HasValue)
                {
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.CantCreateObj, ConditionLocations.LocationsControllerPost,
                        "Location must have a parent location defined"), null);
                }
                // Id -1 marks the location as new, and the parent id is reported as the location
                // id, so permissions are checked at the place where the location will be created.
                locationWithRelationshipInfo.Location.Id = -1;
                locationId = locationWithRelationshipInfo.ParentId.Value;

                return new WcfLocationUpdate
                {
                    Location = locationWithRelationshipInfo.Location,
                    ParentId = locationWithRelationshipInfo.ParentId.Value,
                };
            }
            object PerformPost(WcfLocationUpdate update, int locationId, int requesterId)
            {
                ApiValidatePostPatchOrDelete(locationWithRelationshipInfo, "post");
                LocationServiceUpdater mg = new LocationServiceUpdater(update, null);
                SystemService.mMediator.ExecuteUpdater(mg, requesterId);
                // The id set on the update's location after the updater runs is copied onto the
                // record, so the returned ApiLocation carries it.
                locationWithRelationshipInfo.Location.Id = update.Location.Id;

                return new ApiLocation(locationWithRelationshipInfo);
            }

            return ApiControllerHelper.PostHelper<WcfLocationUpdate, ApiLocation>(location, Request,
                GetPermissions, Item,
                PerformPost);
        }

        private void ApiValidatePostPatchOrDelete(LocationWithRelationshipInfo loc, string requestType)
        {
            // Throws CantUpdateObj, naming the action and the type, when the type refuses API
            // changes; Delete, Post and Patch all call this.
            if (!loc.Location.LocationType.ApiCanModify())
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.CantUpdateObj, ConditionLocations.LocationsControllerApiValidatePostPatchOrDelete,
                        string.Format("Attempted to {0} a forbiden location type: {1}", requestType, loc.Location.LocationType)), 
                    null);
            }
        }

        [HttpPatch, Route("api/locations/{id}")]
        public HttpResponseMessage Patch(int id, ModelWrapper<ApiLocation> location)
        {
            // Both GetPermissions and HomeLocationChanged read this captured request model.
            ApiLocation locationData = location?.Data;
            List<Permissions> GetPermissions(LocationWithRelationshipInfo locationWithRelationships)
            {
                List<Permissions> result = new List<Permissions>();
                // Changing any attribute needs the type's edit-info permission; an empty or absent
                // dictionary adds none. For example, a body that only changes the parent yields
                // just the add-or-remove permission.
                if (locationData.AttributeDictionary != null && locationData.AttributeDictionary.Count > 0)
                {
                    result.Add(locationWithRelationships.Location.LocationType.GetCanEditInfoPermission());
                }

                // Moving to a new parent needs the add-or-remove permission; when neither
                // condition holds the returned list is empty.
                if (HomeLocationChanged(locationWithRelationships, out _))
                {
                    result.Add(locationWithRelationships.Location.LocationType.GetPermissionToAddOrRemoveLocationType());
                }
                return result;
            }
            LocationWithRelationshipInfo Item(DbConnection dbConnection, out int locationId)
            {
                LocationWithRelationshipInfo locationWithRelationships =
                    new LocationWithRelationshipInfoGetter(dbConnection).GetByPrimaryKey(id);
                // The location's own id is the permission context; when nothing was found the root
                // location id is used instead.
                locationId = locationWithRelationships?.Location?.Id ?? EventLog.ROOT_LOCATION_ID;

                // A move also needs the change-home execute permission at the new parent, checked
                // here with the employee id that TokenAuthorizer stored in the request properties.
                if (HomeLocationChanged(locationWithRelationships, out int newHomeId))
                {
                    object requesterForChild;
                    Request.Properties.TryGetValue(TokenAuthorizer.TOKEN_EMPLOYEE_ID, out requesterForChild);
                    ApiControllerHelper.VerifyPermissions(dbConnection, (int)requesterForChild, locationWithRelationships.Location.LocationType.GetChangeHomeLocationExecutePermission(),
                        newHomeId);
                }

                return locationWithRelationships;
            }
            object PerformPatch(LocationWithRelationshipInfo update, int locationId, int requesterId)
            {
                ApiValidatePostPatchOrDelete(update, "patch");
                // The update carries the location and the ParentId of the object this step
                // receives.
                LocationServiceUpdater mg = new LocationServiceUpdater(new WcfLocationUpdate
                {
                    Location = update.Location, ParentId =
                        update.ParentId
                }, null);
                SystemService.mMediator.ExecuteUpdater(mg, requesterId);
                return new ApiLocation(update);
            }

            return ApiControllerHelper.PatchHelper<LocationWithRelationshipInfo, ApiLocation>(id, location,
                Request, GetPermissions, Item,
                PerformPatch);

            // Checks if home location changed, and returns the new location Id if it changed
            bool HomeLocationChanged(LocationWithRelationshipInfo locationWithRelationships, out int newParentId)
            {
                // Stays -1 when there is no record or the request has no "parent" relationship.
                newParentId = -1;
                if (locationWithRelationships != null
                    && locationData.RelationshipDictionary?.ContainsKey("parent") == true)
                {
                    int? currentLocationId = locationWithRelationships.ParentId;
                    string parentInput = locationData.RelationshipDictionary["parent"]?.ToString();
                    // Example: with a stored ParentId of 5, a parent of "12" returns true and 12,
                    // "5" returns false, and text that does not parse sets newParentId to 0 and
                    // returns false; a null stored ParentId with any parsed value returns true.
                    if (!string.IsNullOrEmpty(parentInput) && int.TryParse(parentInput, out newParentId)
                        && newParentId != currentLocationId)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public static ApiLocation GetItem(DbConnection dbConnection, int id, out int locationId)
        {
            // Unlike the other GetItem methods, this reports the location itself as the permission
            // context, even when it is not found.
            locationId = id;
            LocationWithRelationshipInfo item = new LocationWithRelationshipInfoGetter(dbConnection).GetByPrimaryKey(id);
            return item != null ? new ApiLocation(item) : null;
        }
        public static string GetDocumentation()
        {
            return ApiLocation.GetDocumentation();
        }
    }
}
