/*
 * Reads master maintenance records with their relationships for the API, as a paged list or by id.
 * Queries run through MasterMaintenanceWithRelationshipInfoGetter inside local functions that
 * ApiControllerHelper.GetHelper calls with a connection, and each record is wrapped in an
 * ApiMasterMaintenance. No permission is passed; both actions use the root location as their
 * location context and forward the includes parameter.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using ToolControlDatabase.DataObjects;
using ToolControlDatabase.Getters;
using ToolControlOperations.EventLog;
using ToolControlService.Web_Service.Models;
using ToolControlSystem.Enums;

namespace ToolControlService.Web_Service.Controllers
{
    [TokenAuthorizer]
    public class MasterMaintenanceController : ApiController
    {
        [HttpGet, Route("api/mastermaintenances")]
        public HttpResponseMessage Get(int offset = 0, int limit = 50, string includes = null)
        {
            List<ApiMasterMaintenance> Selector(DbConnection dbConnection, int off, int lim, out int count) => new MasterMaintenanceWithRelationshipInfoGetter(dbConnection).GetAll(off, lim, out count)
                .Select(e => new ApiMasterMaintenance(e)).ToList();
            // The root location id is the context for the whole list, and includes is forwarded
            // unchanged.
            return ApiControllerHelper.GetHelper(Request, offset, limit, null, Selector, EventLog.ROOT_LOCATION_ID, includes);
        }

        [HttpGet]
        [Route("api/mastermaintenances/{id}")]
        public HttpResponseMessage Get(int id, string includes = null)
        {
            ApiMasterMaintenance Item(DbConnection dbConnection, out int locationId)
            {
                return GetItem(dbConnection, id, out locationId);
            }

            return ApiControllerHelper.GetHelper(Request, null, Item, includes);
        }
        public static ApiMasterMaintenance GetItem(DbConnection dbConnection, int id, out int locationId)
        {
            // This is set before the lookup, so the root location is reported even when no record
            // exists and null is returned.
            locationId = EventLog.ROOT_LOCATION_ID;
            MasterMaintenanceWithRelationshipInfo item = new MasterMaintenanceWithRelationshipInfoGetter(dbConnection)
                .GetByPrimaryKey(id);
            return item != null ?
                new ApiMasterMaintenance(item) :
                null;
        }

        public static string GetDocumentation()
        {
            return ApiMasterMaintenance.GetDocumentation();
        }
    }
}
