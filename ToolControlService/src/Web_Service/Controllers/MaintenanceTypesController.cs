/*
 * Reads maintenance types for the API, either paged through WcfMaintenanceTypeGetter.GetAll or one
 * at a time through GetByPrimaryKey, converting each WcfMaintenanceType into an
 * ApiMaintenanceType. Both actions pass null where LocationsController passes a permission, and
 * they supply their queries as local functions that ApiControllerHelper.GetHelper calls with a
 * connection.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using ToolControlDatabase.Getters;
using ToolControlService.Web_Service.Models;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Controllers
{
    [TokenAuthorizer]
    public class MaintenanceTypesController : ApiController
    {
        [HttpGet, Route("api/maintenancetypes")]
        public HttpResponseMessage Get(int offset = 0, int limit = 50)
        {
            // GetAll applies offset and limit and reports the total count through count; no
            // location id or includes are passed to the helper.
            List<ApiMaintenanceType> Selector(DbConnection dbConnection, int off, int lim, out int count) => new WcfMaintenanceTypeGetter(dbConnection).GetAll(off, lim, out count)
                .Select(e => new ApiMaintenanceType(e)).ToList();
            return ApiControllerHelper.GetHelper(Request, offset, limit, null, Selector);
        }

        [HttpGet]
        [Route("api/maintenancetypes/{id}")]
        public HttpResponseMessage Get(int id)
        {
            ApiMaintenanceType Item(DbConnection dbConnection, out int locationId)
            {
                return GetItem(dbConnection, id, out locationId);
            }

            return ApiControllerHelper.GetHelper(Request, null, Item);
        }
        public static ApiMaintenanceType GetItem(DbConnection dbConnection, int id, out int locationId)
        {
            // Maintenance types belong to no location, so -1 is reported, and null is returned for
            // an unknown id.
            locationId = -1;
            WcfMaintenanceType item = new WcfMaintenanceTypeGetter(dbConnection).GetByPrimaryKey(id);
            return item != null ?
                new ApiMaintenanceType(item) :
                null;
        }
        public static string GetDocumentation()
        {
            return ApiMaintenanceType.GetDocumentation();
        }


    }
}
