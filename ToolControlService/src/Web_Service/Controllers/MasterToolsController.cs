/*
 * Serves master tool records read-only over HTTP as a paged, filtered list and as a single lookup
 * by id. Both routes hand connection handling, paging and response building to
 * ApiControllerHelper.GetHelper and supply only a lambda that reads MasterToolWithRelationshipInfo
 * rows and wraps each one in an ApiMasterTool. The static GetItem holds the single lookup so it
 * can also be called with just a connection.
 */
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using ToolControlService.Web_Service.Models;
using ToolControlDatabase.Getters;
using ToolControlDatabase.DataObjects;
using System.Data.Common;
using System.Transactions;
using ToolControlSystem;
using ToolControlOperations.EventLog;
using ToolControlOperations.EventLog.EventLogData;
using ToolControlSystem.Enums;

namespace ToolControlService.Web_Service.Controllers
{
    [TokenAuthorizer]
    public class MasterToolsController : ApiController
    {
        [HttpGet]
        [Route("api/mastertools")]
        public HttpResponseMessage Get(int offset = 0, int limit = 50, string includes = null, bool deactivated = false, string partNumber = null, int? issuebehavior = null,
            int? returnVerify = null, int? issueVerify = null, string tag = null)
        {
            return ApiControllerHelper.GetHelper(Request, offset, limit, null,
                (DbConnection dbConnection, int off, int lim, out int count) =>
                {
                    // FilterBy receives the offset and limit the helper passes in and fills count,
                    // so the helper gets the total number of matches as well as the page.
                    return new MasterToolWithRelationshipInfoGetter(dbConnection, null)
                        .FilterBy(off, lim, out count, deactivated, partNumber,
                            issuebehavior, returnVerify,
                            issueVerify, tag)
                         .Select(e => new ApiMasterTool(e)).ToList();
                }, EventLog.ROOT_LOCATION_ID, includes);
        }

        [HttpGet]
        [Route("api/mastertools/{id}")]
        public HttpResponseMessage Get(int id, string includes = null)
        {
            return ApiControllerHelper.GetHelper(Request, null, (DbConnection dbConnection, out int locationId) =>
            {
                return GetItem(dbConnection, id, out locationId);
            }, includes: includes);
        }

        public static ApiMasterTool GetItem(DbConnection dbConnection, int id, out int locationId)
        {
            // Assigned before the lookup so the out parameter is set on the not-found path too,
            // which C# requires.
            locationId = EventLog.ROOT_LOCATION_ID;
            MasterToolWithRelationshipInfo toolMaster = new MasterToolWithRelationshipInfoGetter(dbConnection, null).GetByPrimaryKey(id);
            
            if (toolMaster is null)
            {
                return null;
            }
            return new ApiMasterTool(toolMaster);
        }

        public static string GetDocumentation()
        {
            return ApiMasterTool.GetDocumentation();
        }
    }
}
