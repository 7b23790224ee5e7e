/*
 * Exposes the Languages enum read-only as api/languages. Paged and single-id requests go to
 * ApiControllerHelper.GetEnumHelper, which is given a mapper that wraps each enum value in an
 * ApiLanguage.
 */
using System.Net.Http;
using System.Web.Http;
using ToolControlService.Web_Service.Models;
using ToolControlSystem.Enums;

namespace ToolControlService.Web_Service.Controllers
{
	[TokenAuthorizer]
	public class LanguagesController : ApiController
	{
		// GET api/languages
		// GET api/languages?offset=*&limit=*
		[HttpGet]
		[Route("api/languages")]
		public HttpResponseMessage Get(int offset = 0, int limit = 50)
		{
			return ApiControllerHelper.GetEnumHelper<Languages>(Request, offset, limit,
				(ct) => { return new ApiLanguage(ct); });
		}

		// GET api/languages/5
		[HttpGet]
		[Route("api/languages/{id}")]
		public HttpResponseMessage Get(int id)
		{
			// The route id is used as the Languages value to return.
			return ApiControllerHelper.GetEnumHelper<Languages>(Request, id,
				(ct) => { return new ApiLanguage(ct); });
		}

		public static string GetDocumentation()
		{
			return ApiLanguage.GetDocumentation();
		}
	}
}
