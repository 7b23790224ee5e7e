/*
 * Serves profile records over HTTP: a paged list, a lookup by id, create, partial update and
 * delete. Each write endpoint gives ApiControllerHelper a local loader and a local sender. The
 * loader fetches or builds a WcfProfileWithGrantables. The sender wraps it in
 * ProfileServiceUpdater, adding ProfilesGrantingServiceUpdater for create and update, and runs the
 * result through SystemService.mMediator. ValidateProtectedStatus reads the current request's HTTP
 * verb to choose which protected-profile rule applies, so it only makes sense inside these write
 * handlers. ApiProfilePatch gives the patch endpoint its own body type that can be deserialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Data.Common;
using ToolControlDatabase.Getters;
using ToolControlDatabase;
using ToolControlReports;
using ToolControlService.UpdateManagers;
using ToolControlService.Web_Service.Models;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using ToolControlSystem;
using ToolControlOperations.EventLog;

namespace ToolControlService.Web_Service.Controllers
{
    [TokenAuthorizer]
    public class ProfilesController : ApiController
    {
        
        /// <summary>
        /// Returns a page of profiles, 50 rows from offset 0 by default, passing
        /// EventLog.ROOT_LOCATION_ID and the optional includes string through to the helper.
        /// </summary>
        [Route("api/profiles")]
        [HttpGet]
        public HttpResponseMessage Get(int offset = 0, int limit = 50, string includes = null)
        {
            // setup getter for the wrapped result
            var result = ApiControllerHelper.GetHelper
            (
                Request,
                offset,
                limit,
                null,
                delegate (DbConnection dbConnection, int off, int lim, out int count)
                {
                    // The helper supplies the paging window as off and lim. The getter reports the
                    // total row count through count, and each row is mapped to an ApiProfile
                    // before the list is returned.
                    return new WcfProfileWithGrantablesGetter(dbConnection)
                        .GetAll(off, lim, out count)
                        .Select(pwg => new ApiProfile(pwg))
                        .ToList();
                },
                EventLog.ROOT_LOCATION_ID,
                includes
            );

            return result;
        }

        
        [Route("api/profiles/{id}")]
        [HttpGet]
        public HttpResponseMessage Get(int id, string includes = null)
        {
            var result = ApiControllerHelper.GetHelper
                (
                    Request,
                    null,
                    (DbConnection dbConnection, out int locationId) => GetItem(dbConnection, id, out locationId),
                    includes
                );

            return result;
        }

        /// <summary>
        /// Looks up one profile by primary key and maps it to ApiProfile, returning null when no
        /// row has that id. locationId is always reported as -1 here, while the write handlers
        /// report EventLog.ROOT_LOCATION_ID.
        /// </summary>
        public static ApiProfile GetItem(DbConnection dbConnection, int id, out int locationId)
        {
            locationId = -1;

            var item = new WcfProfileWithGrantablesGetter(dbConnection)
                .GetByPrimaryKey(id);
          
            return item != null ? new ApiProfile(item) : null;
        }

        [Route("api/profiles/{id}")]
        [HttpDelete]
        public HttpResponseMessage Delete(int id)
        {
            // Loads the profile to delete; a missing id yields null with location -1. Otherwise
            // the protected check runs first, so a protected profile throws before it is flagged
            // for deletion.
            WcfProfileWithGrantables GetItemFunc(DbConnection dbConnection, out int locationId)
            {
                var dbItem = new WcfProfileWithGrantablesGetter(dbConnection).GetByPrimaryKey(id);
                if (dbItem == null)
                {
                    locationId = -1;
                    return null;
                }

                ValidateProtectedStatus(dbItem, null, false);

                locationId = EventLog.ROOT_LOCATION_ID;
                // Deletion is expressed as an update: the loaded profile is flagged with Delete =
                // true and then sent through the normal profile updater.
                dbItem.Profile.Delete = true;
                return dbItem;
            }

            object SendItemFunc(WcfProfileWithGrantables update, int locationId, int requesterId)
            {
                var profileUpdater = new ProfileServiceUpdater(update.Profile, null);

                SystemService.mMediator.ExecuteUpdater(profileUpdater, requesterId);

                // A delete returns no body object.
                return null;
            }

            // Delete, Post and Patch all pass this same combined set of permission flags.
            var result = ApiControllerHelper.DeleteHelper(Request, Permissions.ROIsWrite |
                Permissions.StatusTypesWrite |
                Permissions.ProfilesWrite |
                Permissions.MfgProfilesView |
                Permissions.MountProfilesView |
                Permissions.RegradeProfilesView |
                Permissions.ReprocessProfilesView,
                GetItemFunc,
                SendItemFunc);

            return result;
        }

        [Route("api/profiles")]
        [HttpPost]
        public HttpResponseMessage Post(ModelWrapper<ApiProfile> profile)
        {
            WcfProfileWithGrantables GetItemFunc(DbConnection dbConnection, out int locationId)
            {
                // The posted body's UpdateObject becomes the new profile. Its Id is forced to -1
                // so any client-supplied id is discarded, and a body marked Protected is rejected
                // before anything is sent.
                var item = profile.Data.UpdateObject;
                item.Profile.Id = -1;
                ValidateProtectedStatus(null, item, false);

                locationId = EventLog.ROOT_LOCATION_ID;

                return item;
            }

            object SendItemFunc(WcfProfileWithGrantables update, int locationId, int requesterId)
            {
                // The grantable profiles are copied into an update keyed by the profile's Id. The
                // profile updater receives that update's UpdateGrantingProfileId, and both
                // updaters go to the mediator in one call, with the profile updater first in the
                // list.
                var grantableUpdate = new WcfProfilesGrantingUpdate() { ProfileId = update.Profile.Id, ProfilesGranted = update.GrantableProfiles.ToArray() };
                var grantablesUpdater = new ProfilesGrantingServiceUpdater(grantableUpdate);
                var profileUpdater = new ProfileServiceUpdater(update.Profile, grantableUpdate.UpdateGrantingProfileId);
                SystemService.mMediator.ExecuteUpdater(new List<IServiceUpdateManager> { profileUpdater, grantablesUpdater }, requesterId);

                // Responds with the submitted item mapped to ApiProfile.
                return new ApiProfile(update);
            }

            var result = ApiControllerHelper.PostHelper(profile, Request, Permissions.ROIsWrite |
                    Permissions.StatusTypesWrite |
                    Permissions.ProfilesWrite |
                    Permissions.MfgProfilesView |
                    Permissions.MountProfilesView |
                    Permissions.RegradeProfilesView |
                    Permissions.ReprocessProfilesView,
                    GetItemFunc,
                    SendItemFunc);

            return result;
        }

        
        [Route("api/profiles/{id}")]
        [HttpPatch]
        public HttpResponseMessage Patch(int id, ModelWrapper<ApiProfilePatch> profile)
        {
            // Loads the stored profile for patching; a missing id returns null with location -1.
            WcfProfileWithGrantables GetItemFunc(DbConnection dbConnection, out int locationId)
            {
                var dbItem = new WcfProfileWithGrantablesGetter(dbConnection).GetByPrimaryKey(id);
                if (dbItem == null)
                {
                    locationId = -1;
                    return null;
                }
                locationId = EventLog.ROOT_LOCATION_ID;

                // check for the hidden JSON extra value "editable".  
                object editSetting;
                // TryGetValue leaves editSetting null when the body has no editable key, and the
                // nullable cast keeps it null. Only an explicit false therefore triggers the
                // editable rejection.
                profile.Data.AttributeDictionary.TryGetValue("editable", out editSetting);
                ValidateProtectedStatus(dbItem, null, (bool?)editSetting);
                // The hidden value is removed after the check so it does not stay among the body's
                // attributes.
                profile.Data.AttributeDictionary.Remove("editable");

                return dbItem;
            }

            object SendItemFunc(WcfProfileWithGrantables update, int locationId, int requesterId)
            {
                var grantableUpdate = new WcfProfilesGrantingUpdate()
                {
                    ProfileId = update.Profile.Id,
                    ProfilesGranted = update.GrantableProfiles.ToArray()
                };
                var grantablesUpdater = new ProfilesGrantingServiceUpdater(grantableUpdate);

                // Unlike create, the profile updater here receives null instead of a
                // granting-profile id.
                var profileUpdater = new ProfileServiceUpdater(update.Profile, null);

                SystemService.mMediator.ExecuteUpdater(new List<IServiceUpdateManager> { profileUpdater, grantablesUpdater }, requesterId);

                return new ApiProfile(update);
            }

            var result = ApiControllerHelper.PatchHelper<WcfProfileWithGrantables, ApiProfilePatch>(
                id,
                profile,
                Request,
                Permissions.ROIsWrite |
                    Permissions.StatusTypesWrite |
                    Permissions.ProfilesWrite |
                    Permissions.MfgProfilesView |
                    Permissions.MountProfilesView |
                    Permissions.RegradeProfilesView |
                    Permissions.ReprocessProfilesView,
                GetItemFunc,
                SendItemFunc);

            return result;
        }


        /// <summary>
        /// Applies the protected-profile rule for the current verb. DELETE rejects a protected
        /// stored profile, POST rejects a new profile marked protected, and PATCH rejects a
        /// protected stored profile or an explicit editable value of false. Each caller passes only
        /// the item its verb inspects, so the other item may be null. Any other verb, such as GET,
        /// raises NotSupportedException.
        /// </summary>
        void ValidateProtectedStatus(WcfProfileWithGrantables currentItem, WcfProfileWithGrantables newItem, bool? settingEditable = false)
        {
            // HttpMethod.ToString yields the verb text, for example PATCH, which selects the case
            // below.
            switch (Request.Method.ToString())
            {
                default:
                    throw new NotSupportedException(Request.Method.ToString());

                case "DELETE":
                    if (currentItem.Profile.Protected)
                        throw new ToolControlException(new ConditionInfo(ConditionCodes.DatabaseError, ConditionLocations.WebSrvProfiles, "Can not delete a protected profile"));
                    break;

                case "POST":
                    if (newItem.Profile.Protected)
                        throw new ToolControlException(new ConditionInfo(ConditionCodes.DatabaseError, ConditionLocations.WebSrvProfiles, "Can not create a protected profile"));
                    break;

                case "PATCH":
                    // reject when editing is explicitly disabled or the profile is protected
                    if (settingEditable == false || currentItem.Profile.Protected)
                        throw new ToolControlException(new ConditionInfo(ConditionCodes.DatabaseError, ConditionLocations.WebSrvProfiles, "Can not modify protected state of an existing profile"));
                    break;
            }
        }


        /// <summary>
        /// This is a method for returning documentation instructions for using the profiles controller ("api/profiles")
        /// The description of each endpoint is included.
        /// </summary>
        public static string GetDocumentation()
        {
            return ApiProfile.GetDocumentation();
        }
    }

    /// <summary>
    /// Body type for the patch endpoint. The private constructor marked JsonConstructor lets
    /// Json.NET create it from the request without a WcfProfileWithGrantables.
    /// </summary>
    public class ApiProfilePatch : ApiProfile
    {
        public ApiProfilePatch(WcfProfileWithGrantables profile) : base(profile) { }

        [Newtonsoft.Json.JsonConstructor]
        private ApiProfilePatch() { }
    }

}
