/*
 * Serves GET endpoints for devices: a paged list filtered by location, and a single device looked
 * up by its inventory location id. Both routes pass Permissions.DeviceGet and a fetch lambda to
 * ApiControllerHelper.GetHelper, and each record found is wrapped in an ApiDevice. The list's
 * location comes from the locationId query value, which defaults to 1.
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
    /// A Controller for the <see cref="WcfDevice"/> object type.
    /// </summary>
    [TokenAuthorizer]
    public class DevicesController : ApiController
    {
        /// <summary>
        /// Gets a list of Devices.
        /// </summary>
        [HttpGet]
        [Route("api/devices")]
        public HttpResponseMessage Get(int offset = 0, int limit = 50, string includes = null, int locationId = 1)
        {
            // The same locationId is both the filter given to FilterBy and the location handed to
            // GetHelper alongside Permissions.DeviceGet.
            return ApiControllerHelper.GetHelper(Request, offset, limit, Permissions.DeviceGet,
                (DbConnection dbConnection, int off, int lim, out int count) =>
                {
                    WcfDeviceGetter getter = new WcfDeviceGetter(dbConnection);
                    return getter.FilterBy(off, lim, out count, locationId).Select(d => new ApiDevice(d)).ToList();
                }, locationId, includes);
        }

        /// <summary>
        /// Gets a specific <see cref="WcfDevice"/>.
        /// </summary>
        [HttpGet]
        [Route("api/devices/{id}")]
        public HttpResponseMessage Get(int id, string includes = null)
        {
            return ApiControllerHelper.GetHelper(Request, Permissions.DeviceGet, (DbConnection dbConnection, out int locationId) =>
            {
                return GetItem(dbConnection, id, out locationId);
            }, includes);
        }

        public static ApiDevice GetItem(DbConnection dbConnection, int id, out int locationId)
        {
            var getter = new WcfDeviceGetter(dbConnection);
            // The route id is looked up as an inventory location id, which is why on success it is
            // returned unchanged as locationId.
            var wcfdevice = getter.GetByInventoryLocationId(id);
            if (wcfdevice != null)
            {
                locationId = id;
                return new ApiDevice(wcfdevice);
            }
            // For example, id 42 with no matching device returns null with locationId -1.
            locationId = -1;
            return null;
        }

        public static string GetDocumentation()
        {
            return ApiDevice.GetDocumentation();
        }      
    }
}
