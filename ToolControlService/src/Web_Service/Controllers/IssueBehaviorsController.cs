/*
 * Exposes the IssueBehavior enum read-only as api/issuebehaviors. Both actions hand the enum type
 * to ApiControllerHelper.GetEnumHelper, together with a mapper that wraps each value in an
 * ApiIssueBehavior. One action passes offset and limit for a page, and the other passes a single
 * id.
 */
using System.Data.Common;
using System.Net.Http;
using System.Web.Http;
using ToolControlDatabase.Getters;
using ToolControlService.Web_Service.Models;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Controllers
{
	[TokenAuthorizer]
	public class IssueBehaviorsController : ApiController
	{
		// GET api/issuebehaviors
		// GET api/issuebehaviors?offset=*&limit=*
		[HttpGet]
		[Route("api/issuebehaviors")]
		public HttpResponseMessage Get(int offset = 0, int limit = 50)
		{
			return ApiControllerHelper.GetEnumHelper<IssueBehavior>(Request, offset, limit,
				(ct) => { return new ApiIssueBehavior(ct); }
				);
		}

		// GET api/issuebehaviors/5
		[HttpGet]
		[Route("api/issuebehaviors/{id}")]
		public HttpResponseMessage Get(int id)
		{
			// The route id is passed on as the enum value to look up.
			return ApiControllerHelper.GetEnumHelper<IssueBehavior>(Request, id,
				(ct) => { return new ApiIssueBehavior(ct); }
				);
		}

		public static string GetDocumentation()
		{
			return ApiIssueBehavior.GetDocumentation();
		}
	}
}
