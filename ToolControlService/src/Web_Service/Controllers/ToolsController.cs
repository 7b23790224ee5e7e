/*
 * Serves tools over the web API: a paged, filtered list, a single read and a patch. Both reads
 * wrap a tool with its relationship info, together with the two user-defined field titles from the
 * service parameters, in an ApiTool, and access is checked against the tool's home location. A
 * patch runs in two steps passed to the patch helper. The first loads the tool, copies the current
 * titles onto the incoming model and sets the location. The second wraps the resulting tool in a
 * change update and queues it on the admin mediator for the tool's device location.
 */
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
            // The same homeLocationId is used both as the location the caller's access is checked
            // against and as a filter on the tools, so a request without it checks and lists
            // location 1.
            return ApiControllerHelper.GetHelper(this.Request, offset, limit, Permissions.ReadDevice | Permissions.ReadTool, (DbConnection dbConnection, int off, int lim, out int count) =>
      {
          // The two user-defined field titles can themselves be used as query parameter names, for
          // example ?Colour=red when title 0 is "Colour".
          string[] parms = new ServiceParametersDb(dbConnection).GetUserDefinedFieldTitles();
          // The raw query pairs are read here because the title parameter names are only known
          // once the titles are loaded.
          IEnumerable<KeyValuePair<string, string>> query = this.ControllerContext.Request.GetQueryNameValuePairs();
          // A value given under the configured title takes precedence over the plain user01
          // parameter.
          string user01Filter = JsonHelpers.GetQueryValue(query, parms[0]) ?? user01;
          string user02Filter = JsonHelpers.GetQueryValue(query, parms[1]) ?? user02;
          // Each ApiTool gets the current titles, so the user fields in the output are labelled
          // with whatever the titles are now.
          return new ToolWithRelationshipInfoGetter(dbConnection).FilterBy(off, lim, out count, customerId, serialNumber, user01Filter, user02Filter, tag, colorTag, homeLocationId).Select(t => new ApiTool(t, parms[0], parms[1])).ToList();
      }, homeLocationId, includes);
        }

        [Route("api/tools/{id}")]
        [HttpGet]
        public HttpResponseMessage Get(int id, string includes = null)
        {
            return ApiControllerHelper.GetHelper(this.Request, Permissions.ReadDevice | Permissions.ReadTool, (DbConnection dbConnection, out int locationId) => GetItem(dbConnection, id, out locationId), includes);
        }

        public static ApiTool GetItem(DbConnection dbConnection, int id, out int locationId)
        {
            ToolWithRelationshipInfo toolInfo = new ToolWithRelationshipInfoGetter(dbConnection).GetByPrimaryKey(id);
            if (toolInfo != null)
            {
                // Reads are located by the tool's home location.
                locationId = toolInfo.Tool.HomeLocationID;
                // The titles are only read once the tool is known to exist.
                string[] titles = new ServiceParametersDb(dbConnection).GetUserDefinedFieldTitles();
                return new ApiTool(toolInfo, titles[0], titles[1]);
            }
            // An unknown id gives null with location -1.
            locationId = -1;
            return null;
        }

        [Route("api/tools/{id}")]
        [HttpPatch]
        public HttpResponseMessage Patch(int id, ModelWrapper<ApiTool> tool)
        {
            // A patch needs device-read permission as well as tool create/update permission.
            return ApiControllerHelper.PatchHelper(id, tool, this.Request, Permissions.ReadDevice | Permissions.CreateUpdateTool, 
                (DbConnection dbConnection, out int locationId) =>
            {
                ToolWithRelationshipInfo toolInfo = new ToolWithRelationshipInfoGetter(dbConnection).GetByPrimaryKey(id);
                if (toolInfo != null)
                {
                    // The titles are copied onto the incoming model so the patch maps the user
                    // fields by their current titles.
                    string[] userDefinedFieldTitles = new ServiceParametersDb(dbConnection).GetUserDefinedFieldTitles();
                    // These titles are also used at the end of the patch to label the user fields
                    // in the response.
                    tool.Data.UserDefinedFieldTitle01 = userDefinedFieldTitles[0];
                    tool.Data.UserDefinedFieldTitle02 = userDefinedFieldTitles[1];
                }
                // -1 is paired with a null result for an unknown tool.
                locationId = toolInfo?.Tool.HomeLocationID ?? -1;
                // A null is returned as is for an unknown id, together with the -1 set above.
                return toolInfo;
            }, (update, locationId, requesterId) =>
            {
                // The change is keyed by the route id, not by any id inside the patched tool.
                WcfToolChangeUpdate toolChangeUpdate = new WcfToolChangeUpdate(id, update.Tool);
                List<WcfToolChangeUpdate> updates = new List<WcfToolChangeUpdate>()
                {
                    toolChangeUpdate
                };
                // Unlike a read, the device update is routed to the tool's device location and not
                // its home location.
                ToolChangeUpdateCallback toolChangeUpdateCallback = new ToolChangeUpdateCallback(updates, requesterId, new EventLogInfo()
                {
                    DeviceLocationId = update.Tool.DeviceLocationID
                });
                // The callback is queued for the device location taken from the patched tool. That
                // location can differ from the home location that was used for the permission
                // check.
                SystemService.Mediator_AdminInterface.RequestDeviceUpdater(toolChangeUpdateCallback, requesterId, update.Tool.DeviceLocationID);
                return new ApiTool(update, tool.Data.UserDefinedFieldTitle01, tool.Data.UserDefinedFieldTitle02);
            });
        }

        public static string GetDocumentation() => ApiTool.GetDocumentation();
    }
}
