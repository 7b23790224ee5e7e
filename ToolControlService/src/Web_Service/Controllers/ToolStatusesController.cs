/*
 * Exposes a tool's statuses over the web API: reading them, clearing one, setting one and patching
 * one. Each action hands ApiControllerHelper a permission plus a pair of delegates. The first
 * loads data through the database getters and reports the tool's home location. The second wraps
 * the change as a WcfToolChangeUpdate and asks the admin mediator for a device updater at the
 * tool's device location. The device location found by the first delegate reaches the second
 * through the captured relationsValues variable.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Net.Http;
using System.Web.Http;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlService.CallbackUpdates;
using ToolControlService.Web_Service.Models;
using ToolControlSystem;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Controllers
{
    [TokenAuthorizer]
    public class ToolStatusesController : ApiController
    {
        /// <summary>
        /// Gets the current status of the tool with the given ID.
        /// </summary>
        [HttpGet]
        public HttpResponseMessage Get( int id )
        {
            return ApiControllerHelper.GetHelper( Request, Enums.Permissions.View_Tool, ( DbConnection dbConnection, out int locationId ) => GetItem( dbConnection, id, out locationId ) );
        }

        /// <summary>
        /// Returns null with locationId -1 when the tool does not exist. Otherwise it gathers the
        /// statuses matched by the tool ID, either directly or through issued tool logging, and
        /// reports the tool's home location.
        /// </summary>
        public static ApiToolStatus GetItem( System.Data.Common.DbConnection dbConnection, int id, out int locationId )
        {
            var tool = new WcfToolGetter( dbConnection ).GetByPrimaryKey( id );
            if( tool == null )
            {
                locationId = -1;
                return null;
            }

            var dbGetter = new WcfToolStatusGetter( dbConnection );
            var statuses = dbGetter.FilterByToolIdOrIssuedToolLoggingId( id );
            locationId = tool.HomeLocationID;
            return new ApiToolStatus( statuses, id );
        }

        /// <summary>
        /// Removes the status with the given ID from the tool with the given ID.
        /// </summary>
        [HttpDelete]
        public HttpResponseMessage Delete( int toolId, int statusId )
        {
            var relationsValues = new { toolId, statusId, deviceLocationId = -1 };
            // The permission is derived from the status ID. Clearing status 3 requires
            // StatusClearBase + 2, so status IDs map onto consecutive permission values starting
            // from the base.
            return ApiControllerHelper.DeleteHelper<WcfToolStatusUpdate>( Request, (Enums.Permissions) ProfilePermissions.StatusClearBase + relationsValues.statusId - 1,
                ( DbConnection dbConnection, out int locationId ) =>
                {
                    var item = new WcfToolStatusGetter( dbConnection ).GetByToolIdAndStatusId( relationsValues.toolId, relationsValues.statusId );
                    if( item == null )
                    {
                        locationId = -1;
                        return null;
                    }

                    var tool = new WcfToolGetter( dbConnection ).GetByPrimaryKey( relationsValues.toolId );
                    locationId = tool.HomeLocationID;
                    // Replacing the captured anonymous object works because the new one has the
                    // same property names, types and order, and so is the same type. The second
                    // delegate reads the tool's device location from it.
                    relationsValues = new { relationsValues.toolId, relationsValues.statusId, deviceLocationId = tool.DeviceLocationID };

                    // Wraps the status with its own employee ID and no log reason. The final
                    // argument is true here, whereas setting and patching pass false.
                    return new WcfToolStatusUpdate( item, item.EmployeeID, Enums.StatusLogReasons.None, true );
                },
                ( update, locationId, requesterId ) =>
                {
                    // Only the status slot of the tool change update is filled; every other part
                    // of the change is left null.
                    var toolUpdate = new WcfToolChangeUpdate( relationsValues.toolId, null, null,
                          new[] { update }, null, null, null, null, null );

                    var callback = new ToolChangeUpdateCallback( new List<WcfToolChangeUpdate>() { toolUpdate },
                                                                 requesterId,
                                                                 new EventLogInfo() { DeviceLocationId = relationsValues.deviceLocationId } );

                    SystemService.Mediator_AdminInterface.RequestDeviceUpdater( callback, requesterId, relationsValues.deviceLocationId );
                    return null;
                }
            );
        }

        /// <summary>
        /// Sets the given status on its tool.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage Post( ModelWrapper<ApiToolStatusInstance> toolStatus )
        {
            var relationsValues = new { toolStatus, deviceLocationId = -1 };

            Enums.Permissions requiredPermission;
            try
            {
                // Reads the status type ID from the dynamic relationship data in the request body.
                // For status type 2, this gives StatusSetBase + 1.
                requiredPermission = (Enums.Permissions) ProfilePermissions.StatusSetBase + (int)((dynamic)toolStatus.Data.RelationshipDictionary[ "statustype" ]).data.id - 1;
            }
            catch
            {
                // Any failure in that lookup, such as a missing relationship or an unreadable id,
                // falls back to the value -1 instead of throwing here.
                requiredPermission = (Enums.Permissions) (-1);
            }


            return ApiControllerHelper.PostHelper<WcfToolStatusUpdate, ApiToolStatusInstance>( relationsValues.toolStatus, Request, requiredPermission,
                ( DbConnection dbConnection, out int locationId ) =>
                {
                    var status = relationsValues.toolStatus.Data.UpdateObject;
                    // Status IDs start at 1, so zero or negative values are rejected with an
                    // invalid identifier condition before any lookup.
                    if( status.StatusID < 1 )
                        throw new ToolControlException( new ConditionInfo( Enums.ConditionCodes.Invalid_Identifier, Enums.ConditionLocations.API, "Invalid status ID" ) );

                    var tool = new WcfToolGetter( dbConnection ).GetByPrimaryKey( status.ToolID );
                    // A missing tool does not stop the request here; both the home location and
                    // the device location fall back to -1.
                    locationId = tool == null ? -1 : tool.HomeLocationID;
                    relationsValues = new { relationsValues.toolStatus, deviceLocationId = tool == null ? -1 : tool.DeviceLocationID };

                    return new WcfToolStatusUpdate( status, status.EmployeeID, Enums.StatusLogReasons.None, false );
                },
                ( update, locationId, requesterId ) =>
                {
                    var toolUpdate = new WcfToolChangeUpdate( update.ToolStatus.ToolID, null, null,
                          new[] { update }, null, null, null, null, null );
                    var callback = new ToolChangeUpdateCallback( new List<WcfToolChangeUpdate>() { toolUpdate },
                                                                 requesterId,
                                                                 new EventLogInfo() { DeviceLocationId = relationsValues.deviceLocationId } );

                    SystemService.Mediator_AdminInterface.RequestDeviceUpdater( callback, requesterId, relationsValues.deviceLocationId );

                    // The response echoes the status held by the update that was sent to the
                    // devices.
                    return new ApiToolStatusInstance( update.ToolStatus );
                } );
        }

        /// <summary>
        /// Patches the tool status with the given changes.
        /// </summary>
        [HttpPatch]
        public HttpResponseMessage Patch( int toolId, int statusId, ModelWrapper<ApiToolStatusInstancePatch> toolStatus )
        {
            var relationsValues = new { toolId, statusId, deviceLocationId = -1 };

            // Uses the status ID from the route, not from the patch body, to pick the required
            // permission; status 4 needs StatusSetBase + 3.
            var requiredPermission = (Enums.Permissions) ProfilePermissions.StatusSetBase + statusId - 1;
            return ApiControllerHelper.PatchHelper<WcfToolStatus, ApiToolStatusInstancePatch>( -1, toolStatus, Request, requiredPermission,
                ( DbConnection dbConnection, out int locationId ) =>
                {
                    // The status is looked up by the composite key of tool ID and status ID.
                    var status = new WcfToolStatusGetter( dbConnection ).GetByPrimaryKey( (toolId, statusId) );
                    if( status == null )
                    {
                        locationId = -1;
                        return null;
                    }

                    var tool = new WcfToolGetter( dbConnection ).GetByPrimaryKey( status.ToolID );
                    locationId = tool == null ? -1 : tool.HomeLocationID;
                    relationsValues = new { relationsValues.toolId, relationsValues.statusId, deviceLocationId = tool == null ? -1 : tool.DeviceLocationID };

                    return status;
                },
                ( status, locationId, requesterId ) =>
                {
                    // Turns the patched status into the same kind of update that Post builds, with
                    // the same false flag.
                    var wcfStatus = new WcfToolStatusUpdate( status, status.EmployeeID, Enums.StatusLogReasons.None, false );
                    var toolUpdate = new WcfToolChangeUpdate( wcfStatus.ToolStatus.ToolID, null, null,
                          new[] { wcfStatus }, null, null, null, null, null );
                    var callback = new ToolChangeUpdateCallback( new List<WcfToolChangeUpdate>() { toolUpdate },
                                                                 requesterId,
                                                                 new EventLogInfo() { DeviceLocationId = relationsValues.deviceLocationId } );

                    SystemService.Mediator_AdminInterface.RequestDeviceUpdater( callback, requesterId, relationsValues.deviceLocationId );

                    return new ApiToolStatusInstance( wcfStatus.ToolStatus );
                } );
        }

        public static string GetDocumentation()
        {
            // Joins the two model descriptions with an HTML horizontal rule between them.
            return ApiToolStatus.GetDocumentation() +
               "<hr>" +
               ApiToolStatusInstance.GetDocumentation();
        }
    }

    public class ApiToolStatusInstancePatch : ApiToolStatusInstance
    {
        public ApiToolStatusInstancePatch( WcfToolStatus status ) : base( status )
        {
        }

        /// <summary>
        /// Lets Newtonsoft.Json create the patch model when the request body is deserialized, while
        /// other code must go through the public constructor.
        /// </summary>
        [Newtonsoft.Json.JsonConstructor]
        private ApiToolStatusInstancePatch()
        {
        }
    }
}
