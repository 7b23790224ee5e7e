/*
 * Reads and changes the issue state of a tool at api/issuedtools/{id}. GET checks that the tool
 * exists, then loads its issue record. PATCH loads the stored WcfIssuedTool, wraps the changed
 * record in a WcfToolChangeUpdate and sends it as a ToolChangeUpdateCallback through
 * SystemService.Mediator_AdminInterface to the device location of the tool. The two PATCH
 * delegates share the captured deviceLocationId.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Net.Http;
using System.Web.Http;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlOperations.EventLog;
using ToolControlSystem.Wcf;
using ToolControlSystem.Enums;
using ToolControlService.Web_Service.Models;
using ToolControlSystem;

namespace ToolControlService.Web_Service.Controllers
{
	[TokenAuthorizer]
	public class IssuedToolsController : ApiController
	{
		// GET api/issuedtools/5
		[HttpGet]
		[Route("api/issuedtools/{id}")]
		public HttpResponseMessage Get(int id)
		{
			ApiIssuedTool taskGetItem(DbConnection dbConnection, out int locationId) => GetItem(dbConnection, id, out locationId);
			return ApiControllerHelper.GetHelper(Request, Permissions.VIEW_TOOL_ISSUING, taskGetItem);
		}

		public static ApiIssuedTool GetItem(DbConnection dbConnection, int id, out int locationId)
		{
			// The tool lookup comes first. An unknown id gives null and -1 before the issue table
			// is read.
			var tool = new WcfToolGetter(dbConnection).GetByPrimaryKey(id);
			if (tool == null)
			{
				locationId = -1;
				return null;
			}
			var issued = new IssuedToolDb(dbConnection).GetByIdOrLoggingId(id);
			// The location comes from the tool's HomeLocationID, not from the issue record.
			locationId = tool.HomeLocationID;
			return new ApiIssuedTool(issued, id);
		}

		// PATCH api/issuedtools/-1
		[HttpPatch]
		[Route("api/issuedtools/{id}")]
		public HttpResponseMessage Patch(int id, ModelWrapper<ApiIssuedToolInstance> issuedTool)
		{
			// Shared with both local functions below. It keeps ROOT_LOCATION_ID unless taskGetItem
			// runs first and overwrites it.
			int deviceLocationId = EventLog.ROOT_LOCATION_ID;
			WcfIssuedTool taskGetItem(DbConnection dbConnection, out int locationId)
			{
				var issued = new IssuedToolDb(dbConnection).GetById(id);
				var tool = new WcfToolGetter(dbConnection).GetByPrimaryKey(id);
				// A missing tool falls back to the root location rather than -1, unlike GetItem.
				locationId = tool?.HomeLocationID ?? EventLog.ROOT_LOCATION_ID;
				deviceLocationId = tool?.DeviceLocationID ?? EventLog.ROOT_LOCATION_ID;
				return issued;
			}
			ApiIssuedToolInstance taskProcessUpdateObject(WcfIssuedTool issued, int locationId, int requesterId)
			{
				// The update is keyed by tool id, and the issued-tool change records the
				// requester.
				WcfToolChangeUpdate toolChange = new WcfToolChangeUpdate(id, null) {
					IssuedToolChange = new WcfIssuedToolUpdate(issued, requesterId)
				};
				CallbackUpdates.ToolChangeUpdateCallback manager = new CallbackUpdates.ToolChangeUpdateCallback(
					new List<WcfToolChangeUpdate>() { toolChange }, requesterId, new EventLogInfo() { DeviceLocationId = deviceLocationId });
				// The request goes to the device at deviceLocationId. Because it is a callback
				// request, the response below echoes the submitted record.
				SystemService.Mediator_AdminInterface.RequestDeviceUpdater(manager, requesterId, deviceLocationId);
				return new ApiIssuedToolInstance(issued);
			}
			return ApiControllerHelper.PatchHelper(id, issuedTool, Request, Permissions.MODIFY_TOOL_ISSUING, taskGetItem, taskProcessUpdateObject);
		}

		public static string GetDocumentation()
		{
			// The two model documentation strings are joined with an HTML rule between them.
			return ApiIssuedTool.GetDocumentation() + "<hr>" +
				ApiIssuedToolInstance.GetDocumentation();
		}
	}
}
