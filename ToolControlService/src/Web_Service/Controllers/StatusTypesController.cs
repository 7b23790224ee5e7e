/*
 * Serves status types: a paged list, a lookup by id and a partial update. Reads map WcfStatusType
 * rows to ApiStatusType. The patch loads the stored row, hands it to PatchHelper, then saves the
 * object it gets back through StatusTypeServiceUpdater on the mediator and returns it.
 */
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Data.Common;
using ToolControlDatabase.Getters;
using ToolControlDatabase;
using ToolControlReports;
using ToolControlOperations.EventLog;
using ToolControlService.UpdateManagers;
using ToolControlService.Web_Service.Models;
using ToolControlSystem.Enums;
using ToolControlSystem;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Controllers
{
    [TokenAuthorizer]
    public class StatusTypeController : ApiController
    {
        

        [HttpGet]
        public HttpResponseMessage Get(int offset = 0, int limit = 50, string includes = null)
        {
            // setup getter for the wrapped result
            var result = ApiControllerHelper.GetHelper<ApiStatusType>
            (
                Request,
                offset,
                limit,
                null,
                delegate (DbConnection dbConnection, int off, int lim, out int count)
                {
                    // Each page passes EventLog.ROOT_LOCATION_ID and the optional includes string
                    // to the helper, and count receives the total number of rows.
                    var getter = new WcfStatusTypeGetter(dbConnection);
                    return getter.GetAll(off, lim, out count).Select(e => new ApiStatusType(e)).ToList();
                },
                EventLog.ROOT_LOCATION_ID,
                includes
            );

            return result;
        }

        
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
        /// Returns null when no status type has the id. locationId is always -1 for reads.
        /// </summary>
        public static ApiStatusType GetItem(DbConnection dbConnection, int id, out int locationId)
        {
            locationId = -1;
            var item = new WcfStatusTypeGetter(dbConnection).GetByPrimaryKey(id);
            return item != null ? new ApiStatusType(item) : null;
        }


        [HttpPatch]
        public HttpResponseMessage Patch(int id, ModelWrapper<ApiStatusTypePatch> statusType)
        {
            // A missing id returns null with location -1. Unlike the custom text controllers, no
            // exception is thrown here and no protection check applies.
            WcfStatusType GetItemFunc(DbConnection dbConnection, out int locationId)
            {
                var dbItem = new WcfStatusTypeGetter(dbConnection).GetByPrimaryKey(id);
                if (dbItem == null)
                {
                    locationId = -1;
                    return null;
                }

                locationId = EventLog.ROOT_LOCATION_ID;
                return dbItem;
            }

            object SendItemFunc(WcfStatusType status, int locationId, int requesterId)
            {
                // Saves the object the helper hands back, then echoes it as ApiStatusType.
                var statusTypeUpdater = new StatusTypeServiceUpdater(status);
                SystemService.mMediator.ExecuteUpdater(statusTypeUpdater, requesterId);

                return new ApiStatusType(status);
            }

            // The permission set passed here combines the StatusTypesRead and StatusTypesWrite
            // flags.
            var result = ApiControllerHelper.PatchHelper
            (
                id,
                statusType,
                Request,
                Permissions.StatusTypesRead | Permissions.StatusTypesWrite,
                GetItemFunc,
                SendItemFunc
            );

            return result;
        }

        /// <summary>
        /// This is a method for returning documentation instructions for using the status type controller ("api/statustype")
        /// The description of each endpoint is included.
        /// </summary>
        public static string GetDocumentation()
        {
            return ApiStatusType.GetDocumentation();
        }
    }

    /// <summary>
    /// Body type for the status type patch. Its private JsonConstructor lets Json.NET build it from
    /// the request without a WcfStatusType.
    /// </summary>
    public class ApiStatusTypePatch : ApiStatusType
    {
        public ApiStatusTypePatch(WcfStatusType statusType) : base(statusType) { }

        [Newtonsoft.Json.JsonConstructor]
        private ApiStatusTypePatch() { }
    }
}
