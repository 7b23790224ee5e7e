/*
 * Serves location generics read-only as a page or by id. Both actions pass null as the permission
 * to ApiControllerHelper. The list is requested at EventLog.ROOT_LOCATION_ID, and the single-item
 * lookup reports -1, because these records belong to no location.
 */
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using ToolControlDatabase.Getters;
using ToolControlService.Web_Service.Models;
using ToolControlSystem.Wcf;
using ToolControlOperations.EventLog;
using ToolControlSystem;

namespace ToolControlService.Web_Service.Controllers
{
	[TokenAuthorizer]
	public class LocationGenericsController : ApiController
	{
		// GET api/locationgenerics
		// GET api/locationgenerics?offset=*&limit=*
		[HttpGet]
		public HttpResponseMessage Get(int offset = 0, int limit = 50)
		{
			// A null permission is passed here, unlike the other controllers, which each pass a
			// Permissions value.
			return ApiControllerHelper.GetHelper(Request, offset, limit, null,
				(DbConnection dbConnection, int off, int lim, out int count)
					=> {
						var locationGenericGetter = new WcfLocationGenericGetter(dbConnection);
						// GetAll takes no filters, so offset, limit and the out count are the only
						// parameters.
						return locationGenericGetter.GetAll(off, lim, out count)
							.Select((e) => new ApiLocationGeneric(e)).ToList();
					}, locationId: EventLog.ROOT_LOCATION_ID);
		}

		// GET api/locationgenerics/5
		[HttpGet]
		public HttpResponseMessage Get(int id)
		{
			ApiLocationGeneric taskGetItem(DbConnection dbConnection, out int retrievedLocationId) => GetItem(dbConnection, id, out retrievedLocationId);
			// GetItem is wrapped with the id captured from the route, as the list action does, and
			// again with no permission.
			return ApiControllerHelper.GetHelper(Request, null,
				taskGetItem);
		}

		public static ApiLocationGeneric GetItem(DbConnection dbConnection, int id, out int locationId)
		{
			locationId = -1; // Location generics are global, they have no location
			var getter = new WcfLocationGenericGetter(dbConnection);
			// GetByPrimaryKey id argument is locationGenericId.
			var locationGeneric = getter.GetByPrimaryKey(id);
			// An unknown id returns null, while locationId stays -1.
			if (locationGeneric != null)
			{
				return new ApiLocationGeneric(locationGeneric);
			}
			return null;
		}

		public static string GetDocumentation()
		{
			return ApiLocationGeneric.GetDocumentation();
		}
	}
}
