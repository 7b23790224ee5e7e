/*
 * Read-only endpoint that lists the tool maintenance records linked to one master maintenance. The
 * record is built only after checking that the master maintenance exists.
 */
using System.Data.Common;
using System.Net.Http;
using System.Web.Http;
using ToolControlDatabase.Update;
using ToolControlDatabase.Getters;
using ToolControlService.Web_Service.Models;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Controllers
{
    [TokenAuthorizer]
    public class ToolMaintenancesForMasterMaintenanceController : ApiController
    {
        [Route("api/toolmaintenancesformastermaintenance/{id}")]
        [HttpGet]
        public HttpResponseMessage GetForMasterMaintenance(int id)
        {
            // Passes null instead of a Permissions value, unlike the other controllers' GET calls.
            return ApiControllerHelper.GetHelper(this.Request, null, (DbConnection dbConnection, out int locationId) => GetItem(dbConnection, id, out locationId));
        }

        public static ApiToolMaintenancesForMasterMaintenance GetItem(
            DbConnection dbConnection,
            int id,
            out int locationId)
        {
            // The location is always reported as -1, whether or not the record is found.
            locationId = -1;
            // Returns null for an unknown master maintenance id; otherwise it wraps all
            // maintenances filtered by that id together with the id.
            return new MasterMaintenanceDb(dbConnection, true).GetById(id) == null ? null : new ApiToolMaintenancesForMasterMaintenance(new WcfToolMaintenanceGetter(dbConnection, null, null).FilterByMasterMaintenanceId(id), id);
        }

        public static string GetDocumentation() => ApiToolMaintenancesForMasterMaintenance.GetDocumentation() + "<hr>" + ApiToolMaintenanceInstance.GetDocumentation();
    }
}
