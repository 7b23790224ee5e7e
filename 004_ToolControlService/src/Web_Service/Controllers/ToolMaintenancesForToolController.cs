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
            // Reading needs both device-read and maintenance-read permission, combined as flags.
            return ApiControllerHelper.GetHelper<ApiToolMaintenancesForTool>(this.Request, Permissions.ReadDevice | Permissions.ReadToolMaintenance, (ApiControllerHelper.GetItemDelegate<ApiToolMaintenancesForTool>) ((DbConnection dbConnection, out int locationId) => ToolMaintenancesForToolController.GetItem(dbConnection, id, out locationId)), (string) null);
        }

        public static ApiToolMaintenancesForTool GetItem(
            DbConnection dbConnection,
            int id,
            out int locationId)
        {
            // Without the tool lookup, an unknown tool id would return an empty list instead of
            // not found.
            WcfTool byPrimaryKey = new WcfToolGetter(dbConnection, (string) null, (string) null).GetByPrimaryKey(id);
            if (byPrimaryKey == null)
            {
                locationId = -1;
                return (ApiToolMaintenancesForTool) null;
            }
            List<WcfToolMaintenance> wcfToolMaintenanceList = new WcfToolMaintenanceGetter(dbConnection, (string) null, (string) null).FilterByToolId(id);
            // The tool's home location is used for the access check on a read.
            locationId = byPrimaryKey.HomeLocationID;
            return new ApiToolMaintenancesForTool(wcfToolMaintenanceList, id);
        }

        [Route("api/toolmaintenancesfortool/{id}/{id2}")]
        [HttpPatch]
        public HttpResponseMessage Patch(
            int id,
            int id2,
            ModelWrapper<ApiToolMaintenanceInstance> toolMaint)
        {
            return ApiControllerHelper.PatchHelper<WcfToolMaintenance, ApiToolMaintenanceInstance>(id, toolMaint, this.Request, Permissions.ReadDevice | Permissions.CreateUpdateToolMaintenance, (ApiControllerHelper.GetItemDelegate<WcfToolMaintenance>) ((DbConnection dbConnection, out int locationId) =>
            {
                // id is the tool id and id2 is the master maintenance id; a null result here
                // throws before the tool lookup.
                WcfToolMaintenance maintenanceByIdsAndUpdateTime = new WcfToolMaintenanceGetter(dbConnection, (string) null, (string) null).GetByToolIdAndMasterMaintenanceId(id, id2);
                WcfTool byPrimaryKey = new WcfToolGetter(dbConnection, (string) null, (string) null).GetByPrimaryKey(maintenanceByIdsAndUpdateTime.ToolId);
                // A patch is located by where the tool's device is, falling back to root, while a
                // read uses the home location.
                locationId = byPrimaryKey?.DeviceLocationID ?? EventLog.ROOT_LOCATION_ID;
                return maintenanceByIdsAndUpdateTime;
            }), (ApiControllerHelper.GetResultItemDelegate<WcfToolMaintenance>) ((maintenance, locationId, requesterId) =>
            {
                // Only the maintenance-change slot of the change update is filled; every other
                // part is passed as null.
                WcfToolChangeUpdate wcfToolChangeUpdate = new WcfToolChangeUpdate(id, (WcfTool) null, (WcfIssuedToolUpdate) null, (WcfToolStatusUpdate[]) null, (WcfToolMaintenance[]) null, (WcfNewToolMasterInfo) null, (WcfEventLog[]) null, (WcfToolsParentChild[]) null)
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
                int targetDeviceLocationId = locationId;
                ToolChangeUpdateCallback toolChangeUpdateCallback = new ToolChangeUpdateCallback(updates, requesterId, new EventLogInfo()
                {
                    DeviceLocationId = targetDeviceLocationId
                });
                // The callback is queued on the admin mediator for the same location that was used
                // for the permission check.
                SystemService.Mediator_AdminInterface.RequestDeviceUpdater(toolChangeUpdateCallback, requesterId, locationId);
                // The response returns the same maintenance object that was sent in the update.
                return (object) wcfToolChangeUpdate.ToolMaintenanceChanges[0];
            }));
        }

        public static string GetDocumentation() => ApiToolMaintenancesForTool.GetDocumentation() + "<hr>" + ApiToolMaintenanceInstance.GetDocumentation();
    }
}
