/*
 * Serves log actions as a paged list and by id through ApiControllerHelper.GetEnumHelper,
 * projecting each WcfCustomText entry into an ApiLogAction.
 */
using System.Net.Http;
using System.Web.Http;
using ToolControlService.Web_Service.Models;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Controllers
{
    [TokenAuthorizer]
    public class LogActionsController : ApiController
    {
        [HttpGet, Route("api/logactions")]
        public HttpResponseMessage Get(int offset = 0, int limit = 50)
        {
            return ApiControllerHelper.GetEnumHelper(Request, offset, limit, (WcfCustomText ct) => new ApiLogAction(ct));
        }

        [HttpGet]
        [Route("api/logactions/{id}")]
        public HttpResponseMessage Get(int id)
        {
                // The id goes to the helper unchanged, and the same projection as the list action
                // is used, so both return the same shape.
                return ApiControllerHelper.GetEnumHelper(Request, id, (WcfCustomText ct) => new ApiLogAction(ct));
        }
        public static string GetDocumentation()
        {
            return ApiLogAction.GetDocumentation();
        }
    }
}
