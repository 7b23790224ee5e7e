/*
 * Serves custom text records over HTTP GET, either as a paged list or as one record by primary
 * key. Both actions pass ApiControllerHelper.GetHelper a database callback and null permissions.
 * The callbacks read rows through WcfCustomTextGetter and wrap each WcfCustomText in an
 * ApiCustomText.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using ToolControlDatabase.Getters;
using ToolControlService.Web_Service.Models;
using ToolControlSystem.Wcf;
using System.Web.Http;

using ToolControlOperations.EventLog;

namespace ToolControlService.Web_Service.Controllers
{
    [TokenAuthorizer]
    public class CustomTextController : ApiController
    {
        /// <summary>
        /// The defaults ask for offset 0 and limit 50, so a bare request gets the first page of 50.
        /// </summary>
        [HttpGet]
        public HttpResponseMessage Get(int offset = 0, int limit = 50)
        {
            return ApiControllerHelper.GetHelper(
                Request,
                offset,
                limit,
                permissions: null,
                getItems: GetItems,
                locationId: EventLog.ROOT_LOCATION_ID
            );
        }

        [HttpGet]
        public HttpResponseMessage Get(int id)
        {
            return ApiControllerHelper.GetHelper(
                Request,
                permissions: null,
                getItem: (DbConnection dbConnection, out int locationId) => GetItem(dbConnection, id, out locationId)
            );
        }

        public static ApiCustomText GetItem(DbConnection dbConnection, int id, out int locationId)
        {
            WcfCustomText text = new WcfCustomTextGetter(dbConnection).GetByPrimaryKey(id);

            // The single-record path reports location -1, while the list path passes the root
            // location id.
            locationId = -1;
            // An unknown key gives null instead of a model.
            return text == null ? null : new ApiCustomText(text);
        }

        internal static List<ApiCustomText> GetItems(DbConnection dbConnection, int off, int lim, out int count)
        {
            // GetAll fills count, and each returned row is then projected into an ApiCustomText.
            return new WcfCustomTextGetter(dbConnection).GetAll(off, lim, out count).Select(e => new ApiCustomText(e)).ToList();
        }

        public static string GetDocumentation()
        {
            return ApiCustomText.GetDocumentation();
        }
    }
}
