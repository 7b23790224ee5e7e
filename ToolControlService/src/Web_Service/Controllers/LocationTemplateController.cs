/*
 * Serves single location templates over the token-guarded web API: Get wraps GetItem in a local
 * function that ApiControllerHelper.GetHelper calls with a database connection. GetItem loads the
 * template through LocationTemplateDb and converts it to ApiLocationTemplate.
 */
using System.Data.Common;
using System.Net.Http;
using System.Web.Http;
using ToolControlDatabase.Update;
using ToolControlService.Web_Service.Models;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Controllers
{
    [TokenAuthorizer]
    public class LocationTemplateController : ApiController
    {
        [HttpGet]
        public HttpResponseMessage Get(int id)
        {
            ApiLocationTemplate Item(DbConnection dbConnection, out int locationId)
            {
                return GetItem(dbConnection, id, out locationId);
            }

            return ApiControllerHelper.GetHelper(Request, null, Item);
        }

        public static ApiLocationTemplate GetItem(DbConnection dbConnection, int id, out int locationId)
        {
            // Templates carry no location, so -1 is reported as the location id, and null is
            // returned when no template has the given id.
            locationId = -1;
            WcfTemplateUpdate item = new LocationTemplateDb(dbConnection, true).GetById(id);
            return item != null ?
                new ApiLocationTemplate(item) :
                null;
        }
        public static string GetDocumentation()
        {
            return ApiLocationTemplate.GetDocumentation() + "<hr>" + ApiTemplateGeneric.GetDocumentation();
        }
    }
}
