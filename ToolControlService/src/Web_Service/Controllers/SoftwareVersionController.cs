/*
 * Answers GET on api/softwareversion with HTTP 200 and the revision tag from
 * Versions.SoftwareRevisionTag, writing a log line for each request.
 */
using Common;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Data.Common;
using ToolControlDatabase.Getters;
using ToolControlDatabase;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using ToolControlSystem;

namespace ToolControlService.Web_Service.Controllers
{
    [Route("api/softwareversion")]
    [TokenAuthorizer]
    public class SoftwareVersionController : ApiController
    {
        /// <summary>
        /// Limited data type name that the WCF ToolControl class will use in URLs
        /// </summary>
        public const string typeName = "softwareversion";

        [HttpGet]
        public HttpResponseMessage Get()
        {
            // No database access is involved; the version string is the whole response body.
            string version = Versions.SoftwareRevisionTag;
            Log.Write("WS: Got request for software version.");
            return Request.CreateResponse(HttpStatusCode.OK, version);
        }

        public static string GetDocumentation()
        {
            return $"The software version controller simply returns the current value of the tool control system software";
        }
    }

}
