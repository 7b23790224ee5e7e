/*
 * Exposes read-only ROI data: a paged list and a lookup by id, both built by
 * ApiControllerHelper.GetHelper over a WcfRoiGetter and mapped to ApiRoi. Unlike the profile and
 * status type lists, neither call passes a location id or an includes string.
 */
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Data.Common;
using ToolControlDatabase.Getters;
using ToolControlDatabase;
using ToolControlReports;
using ToolControlOperations.EventLog;
using ToolControlService.UpdateManagers;
using ToolControlService.Web_Service.Models;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Controllers
{
    [TokenAuthorizer]
    public class RoisController : ApiController
    {
        
        [HttpGet]
        public HttpResponseMessage Get(int offset = 0, int limit = 50)
        {
            // setup getter for the wrapped result
            var result = ApiControllerHelper.GetHelper<ApiRoi>
            (
                Request,
                offset,
                limit,
                null,
                delegate (DbConnection dbConnection, int off, int lim, out int count)
                {
                    // The helper supplies the paging window, and the getter reports the total row
                    // count through count.
                    var getter = new WcfRoiGetter(dbConnection);
                    return getter.GetAll(off, lim, out count).Select(item => new ApiRoi(item)).ToList();
                }
            );

            return result;
        }

        
        [HttpGet]
        public HttpResponseMessage Get(int id)
        {
            var result = ApiControllerHelper.GetHelper
                (
                    Request,
                    null,
                    (DbConnection dbConnection, out int locationId) => GetItem(dbConnection, id, out locationId)
                );

            return result;
        }

        /// <summary>
        /// Returns null when no ROI has the id. locationId is always -1 for this lookup.
        /// </summary>
        public static ApiRoi GetItem(DbConnection dbConnection, int id, out int locationId)
        {
            locationId = -1;
            var item = new WcfRoiGetter(dbConnection).GetByPrimaryKey(id);
            return item != null ? new ApiRoi(item) : null;
        }


        /// <summary>
        /// This is a method for returning documentation instructions for using the ROIs controller ("api/rois")
        /// The description of each endpoint is included.
        /// </summary>
        public static string GetDocumentation()
        {
            return ApiRoi.GetDocumentation();
        }
    }
}
