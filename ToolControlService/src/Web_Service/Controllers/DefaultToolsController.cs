/*
 * Serves read-only GET endpoints for default tools: a paged list filtered by part number and issue
 * behavior, and a single tool by primary key. Both routes hand a fetch lambda to
 * ApiControllerHelper.GetHelper, which supplies the DbConnection, and each record found is wrapped
 * in an ApiDefaultTool. Unlike the device and employee controllers, both routes pass null where
 * those controllers pass a permission, and the location given is always EventLog.ROOT_LOCATION_ID.
 */
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using ToolControlOperations.EventLog;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using ToolControlService.Web_Service.Models;
using ToolControlDatabase.Getters;

namespace ToolControlService.Web_Service.Controllers
{
    /// <summary>
    /// A Controller for the <see cref="WcfDefaultTool"/> object type.
    /// </summary>
    [TokenAuthorizer]
    public class DefaultToolsController : ApiController
    {
        /// <summary>
        /// Gets a list of Default Tools.
        /// </summary>
        [HttpGet]
        [Route("api/defaulttools")]
        public HttpResponseMessage Get(int offset = 0, int limit = 50, string includes = null,
            string partNumber = null, int? issuebehavior = null)
        {
            // The lambda receives the helper's offset and limit as off and lim, and the total is
            // filled into count through GetAll's out parameter; the location handed to GetHelper
            // is fixed at the root location rather than taken from the query.
            return ApiControllerHelper.GetHelper(Request, offset, limit, null,
                (DbConnection dbConnection, int off, int lim, out int count) =>
                {
                    WcfDefaultToolGetter getter = new WcfDefaultToolGetter(dbConnection);
                    return getter.GetAll(off, lim, partNumber, issuebehavior, out count)
                        .Select(e => new ApiDefaultTool(e)).ToList();
                }, EventLog.ROOT_LOCATION_ID, includes);
        }

        /// <summary>
        /// Gets a specific <see cref="WcfDefaultTool"/>.
        /// </summary>
        [HttpGet]
        [Route("api/defaulttools/{id}")]
        public HttpResponseMessage Get(int id, string includes = null)
        {
            return ApiControllerHelper.GetHelper(Request, null, (DbConnection dbConnection, out int locationId) =>
            {
                return GetItem(dbConnection, id, out locationId);
            }, includes);
        }

        public static ApiDefaultTool GetItem(DbConnection dbConnection, int id, out int locationId)
        {
            // locationId is set before the lookup, so it holds the root location whether or not a
            // record is found.
            locationId = EventLog.ROOT_LOCATION_ID;
            WcfDefaultToolGetter getter = new WcfDefaultToolGetter(dbConnection);
            WcfDefaultTool wcfDefaultTool = getter.GetByPrimaryKey(id);
            if (wcfDefaultTool != null)
            {
                return new ApiDefaultTool(wcfDefaultTool);
            }

            // An unknown id yields null; how that becomes a response is left to GetHelper.
            return null;
        }

        public static string GetDocumentation()
        {
            return ApiDefaultTool.GetDocumentation();
        }
    }
}
