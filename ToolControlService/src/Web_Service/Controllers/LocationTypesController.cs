/*
 * Exposes location types as a read-only paged list and by id, both through
 * ApiControllerHelper.GetEnumHelper, which gets a projection that wraps each WcfCustomText entry
 * in an ApiLocationType.
 */
using System.Net.Http;
using System.Web.Http;
using ToolControlService.Web_Service.Models;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Controllers
{
    [TokenAuthorizer]
    public class LocationTypesController : ApiController
    {
        [HttpGet, Route("api/locationtypes")]
        public HttpResponseMessage Get(int offset = 0, int limit = 50)
        {
            // With the defaults this asks for the first 50 entries, and offset and limit are
            // handed to the helper unchanged.
            return ApiControllerHelper.GetEnumHelper(Request, offset, limit, (WcfCustomText ct) => new ApiLocationType(ct));
        }

        [HttpGet]
        [Route("api/locationtypes/{id}")]
        public HttpResponseMessage Get(int id)
        {
            return ApiControllerHelper.GetEnumHelper(Request, id, (WcfCustomText ct) => new ApiLocationType(ct));
        }
        public static string GetDocumentation()
        {
            return ApiLocationType.GetDocumentation();
        }
    }
}
