/*
 * Endpoints for the maintenance records of a single tool. GET returns all of a tool's maintenances
 * along with the tool's home location. PATCH changes one maintenance, chosen by tool id and master
 * maintenance id, by sending a one-item WcfToolChangeUpdate through a ToolChangeUpdateCallback to
 * the admin mediator's device updater.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Net.Http;
using System.Web.Http;
using ToolControlDatabase.Getters;
using ToolControlService.CallbackUpdates;
using ToolControlService.Web_Service.Models;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using EventLog = ToolControlOperations.EventLog.EventLog;

namespace ToolControlService.Web_Service.Controllers
{
    [TokenAuthorizer]
    public class ToolMaintenancesForToolController : ApiController
    {
        [Route("api/toolmaintenancesfortool/{id}")]
        [HttpGet]
        public HttpResponseMessage Get(int id)
        {
            // The combined flags ReadDevice and ReadToolMaintenance are passed to the helper.
            return ApiControllerHelper.GetHelper(this.Request, Permissions.ReadDevice | Permissions.ReadToolMaintenance, (DbConnection dbConnection, out int locationId) => GetItem(dbConnection, id, out locationId));
        }

        public static ApiToolMaintenancesForTool GetItem(
            DbConnection dbConnection,
            int id,
            out int locationId)
        {
            // The tool is loaded first so that an unknown tool id returns null with location -1
            // before any maintenance query runs.
            WcfTool tool = new WcfToolGetter(dbConnection, null, null).GetByPrimaryKey(id);
            if (tool == null)
            {
                locationId = -1;
                return null;
            }
            List<WcfToolMaintenance> wcfToolMaintenanceList = new WcfToolMaintenanceGetter(dbConnection, null, null).FilterByToolId(id);
            // GET reports the tool's HomeLocationID, whereas PATCH uses DeviceLocationID.
            locationId = tool.HomeLocationID;
            return new ApiToolMaintenancesForTool(wcfToolMaintenanceList, id);
        }

        [Route("api/toolmaintenancesfortool/{id}/{id2}")]
        [HttpPatch]
        public HttpResponseMessage Patch(
            int id,
            int id2,
            ModelWrapper<ApiToolMaintenanceInstance> toolMaint)
        {
            return ApiControllerHelper.PatchHelper(id, toolMaint, this.Request, Permissions.ReadDevice | Permissions.CreateUpdateToolMaintenance, (DbConnection dbConnection, out int locationId) =>
            {
                // id is the tool id and id2 is the master maintenance id, and together they select
                // one maintenance record.
                WcfToolMaintenance maintenance = new WcfToolMaintenanceGetter(dbConnection, null, null).GetByToolIdAndMasterMaintenanceId(id, id2);
                WcfTool tool = new WcfToolGetter(dbConnection, null, null).GetByPrimaryKey(maintenance.ToolId);
                // If the tool lookup returns null, the event is logged against the root location.
                locationId = tool?.DeviceLocationID ?? EventLog.ROOT_LOCATION_ID;
                return maintenance;
            }, (maintenance, locationId, requesterId) =>
            {
                // The patched maintenance becomes the only entry in ToolMaintenanceChanges on a
                // change update for tool id.
                WcfToolChangeUpdate wcfToolChangeUpdate = new WcfToolChangeUpdate(id, null)
                {
                    ToolMaintenanceChanges = new WcfToolMaintenance[1]
                    {
                        maintenance
                    }
                };
                List<WcfToolChangeUpdate> updates = new List<WcfToolChangeUpdate>()
                {
                    wcfToolChangeUpdate
                };
                // The EventLogInfo carries the same location that is passed to the device updater
                // below.
                ToolChangeUpdateCallback toolChangeUpdateCallback = new ToolChangeUpdateCallback(updates, requesterId, new EventLogInfo()
                {
                    DeviceLocationId = locationId
                });
                SystemService.Mediator_AdminInterface.RequestDeviceUpdater(toolChangeUpdateCallback, requesterId, locationId);
                // Returns the maintenance object read back from the change array, which is the
                // same object that was passed in.
                return wcfToolChangeUpdate.ToolMaintenanceChanges[0];
            });
        }

        public static string GetDocumentation() => ApiToolMaintenancesForTool.GetDocumentation() + "<hr>" + ApiToolMaintenanceInstance.GetDocumentation();
    }
}
