/*
 * Serves the paged event-log list for GET api/eventlogs. The action runs inside
 * ApiControllerHelper.GetHelper, which supplies the connection, paging values and a count
 * out-parameter and is given the VIEW_EVENT_LOG permission, the location and the includes. The
 * lambda parses the action filter, queries the event-log getter with every filter and maps each
 * row to an ApiEventlog.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlService.Web_Service.Models;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Controllers
{
	[TokenAuthorizer]
	public class EventlogsController : ApiController
	{
		// GET api/eventlogs
		// GET api/eventlogs?startid=*&endid=*&startdate=*&enddate=*
		[HttpGet]
		public HttpResponseMessage Get(int offset = 0, int limit = 50, string includes = null, string actions = null, int? startid = null,
			int? endid = null, DateTime? startdate = null, DateTime? enddate = null, int locationId = 1)
		{
			return ApiControllerHelper.GetHelper(Request, offset, limit, Permissions.VIEW_EVENT_LOG,
				(DbConnection dbConnection, int off, int lim, out int count)
					=> {
						var actionList = new List<int>();
						// Actions is a string of comma separated action id's
						if (!String.IsNullOrEmpty(actions))
						{
							try
							{
								// Select is lazy, so parsing happens inside AddRange and any
								// failure is still caught here. For example, "3,7" gives [3, 7],
								// while "3,,7" or "3,x" throws.
								actionList.AddRange(actions.Split(',').Select((n) => Convert.ToInt32(n)));
							}
							catch
							{
								// Any parse failure is turned into a ToolControlException with
								// INTERNAL_ERROR, so the raw conversion exception never leaves the
								// handler.
								throw new ToolControlException(new ConditionInfo(ConditionCodes.INTERNAL_ERROR, ConditionLocations.CONVERT_ORDERBY_STRING_TO_INPARAMS, "Failed to parse actions string into array of action IDs"), null);
							}
						}
						var getter = new WcfEventLogGetter_LoggingToolId(dbConnection);
						// The off and lim values come from the helper, not the raw offset and
						// limit arguments, and the getter sets the total count through out.
						return getter.FilterBy(off, lim, out count, actionIds: actionList,
								startId: startid, endId: endid, startDate: startdate, endDate: enddate, locationId: locationId)
							.Select((e) => new ApiEventlog(e)).ToList();
					}, locationId: locationId, includes: includes);
		}

		public static string GetDocumentation()
		{
			return ApiEventlog.GetDocumentation();
		}
	}
}
