using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using ToolControlDatabase;
using ToolControlDatabase.DataObjects;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlService.CallbackUpdates;
using ToolControlService.Web_Service.Models;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Controllers
{
    [TokenAuthorizer]
    public class ToolsController : ApiController
    {
        [Route("api/tools")]
        [HttpGet]
        public HttpResponseMessage Get(
          int offset = 0,
          int limit = 50,
          string includes = null,
          string customerId = null,
          string serialNumber = null,
          string user01 = null,
          string user02 = null,
          string tag = null,
          int? colorTag = null,
          int homeLocationId = 1)
        {
            return ApiControllerHelper.GetHelper<ApiTool>(this.Request, offset, limit, Permissions.ReadDevice | Permissions.ReadTool, (ApiControllerHelper.GetItemsDelegate<ApiTool>)((DbConnection dbConnection, int off, int lim, out int count) =>
      {
            // db is never used; the field titles are read from a second instance on the next line.
            var db = new ServiceParametersDb(dbConnection);
          // The two user-defined field titles can themselves be used as query parameter names, for
          // example ?Colour=red when title 0 is "Colour".
          string[] parms = new ServiceParametersDb(dbConnection).GetUserDefinedFieldTitles();
          IEnumerable<KeyValuePair<string, string>> query = this.ControllerContext.Request.GetQueryNameValuePairs();
          // A value given under the configured title takes precedence over the plain user01
          // parameter.
          string user01_1 = JsonHelpers.GetQueryValue(query, parms[0]) ?? user01;
          string user02_1 = JsonHelpers.GetQueryValue(query, parms[1]) ?? user02;
          return new ToolWithRelationshipInfoGetter(dbConnection).FilterBy(off, lim, out count, customerId, serialNumber, user01_1, user02_1, tag, colorTag, new int?(homeLocationId)).Select<ToolWithRelationshipInfo, ApiTool>((Func<ToolWithRelationshipInfo, ApiTool>)(t => new ApiTool(t, parms[0], parms[1]))).ToList<ApiTool>();
      }), homeLocationId, includes);
        }

        [Route("api/tools/{id}")]
        [HttpGet]
        public HttpResponseMessage Get(int id, string includes = null)
        {
            return ApiControllerHelper.GetHelper<ApiTool>(this.Request, Permissions.ReadDevice | Permissions.ReadTool, (ApiControllerHelper.GetItemDelegate<ApiTool>)((DbConnection dbConnection, out int locationId) => ToolsController.GetItem(dbConnection, id, out locationId)), includes);
        }

        public static ApiTool GetItem(DbConnection dbConnection, int id, out int locationId)
        {
            ToolWithRelationshipInfo byPrimaryKey = new ToolWithRelationshipInfoGetter(dbConnection).GetByPrimaryKey(id);
            if (byPrimaryKey != null)
            {
                // Reads are located by the tool's home location.
                locationId = byPrimaryKey.Tool.HomeLocationID;
                string[] titles = new ServiceParametersDb(dbConnection).GetUserDefinedFieldTitles();
                return new ApiTool(byPrimaryKey, titles[0], titles[1]);
            }
            locationId = -1;
            return (ApiTool)null;
        }

        [Route("api/tools/{id}")]
        [HttpPatch]
        public HttpResponseMessage Patch(int id, ModelWrapper<ApiTool> tool)
        {
            return ApiControllerHelper.PatchHelper<ToolWithRelationshipInfo, ApiTool>(id, tool, this.Request, Permissions.ReadDevice | Permissions.CreateUpdateTool, 
                (ApiControllerHelper.GetItemDelegate<ToolWithRelationshipInfo>)((DbConnection dbConnection, out int locationId) =>
            {
                ToolWithRelationshipInfo byPrimaryKey = new ToolWithRelationshipInfoGetter(dbConnection).GetByPrimaryKey(id);
                if (byPrimaryKey != null)
                {
                    // The titles are copied onto the incoming model so the patch maps the user
                    // fields by their current titles.
                    string[] userDefinedFieldTitles = new ServiceParametersDb(dbConnection).GetUserDefinedFieldTitles();
                    tool.Data.UserDefinedFieldTitle01 = userDefinedFieldTitles[0];
                    tool.Data.UserDefinedFieldTitle02 = userDefinedFieldTitles[1];
                }
                // -1 is paired with a null result for an unknown tool.
                locationId = byPrimaryKey?.Tool.HomeLocationID ?? -1;
                return byPrimaryKey;
            }), (ApiControllerHelper.GetResultItemDelegate<ToolWithRelationshipInfo>)((update, locationId, requesterId) =>
            {
                WcfToolChangeUpdate toolChangeUpdate = new WcfToolChangeUpdate(id, update.Tool, (WcfIssuedToolUpdate) null, (WcfToolStatusUpdate[]) null, (WcfToolMaintenance[]) null, (WcfNewToolMasterInfo) null, (WcfEventLog[]) null, (WcfToolsParentChild[]) null);
                List<WcfToolChangeUpdate> updates = new List<WcfToolChangeUpdate>()
                {
                    toolChangeUpdate
                };
                // Unlike a read, the device update is routed to the tool's device location and not
                // its home location.
                int currentLocationId = update.Tool.DeviceLocationID;
                ToolChangeUpdateCallback toolChangeUpdateCallback = new ToolChangeUpdateCallback(updates, requesterId, new EventLogInfo()
                {
                    DeviceLocationId = currentLocationId
                });
                SystemService.Mediator_AdminInterface.RequestDeviceUpdater(toolChangeUpdateCallback, requesterId, update.Tool.DeviceLocationID);
                return (object) new ApiTool(update, tool.Data.UserDefinedFieldTitle01, tool.Data.UserDefinedFieldTitle02);
            }));
        }

        public static string GetDocumentation() => ApiTool.GetDocumentation();
    }
}
