/*
 * Exposes groups over the api/groups routes for listing, single fetch, create, patch and
 * deactivation. Each action hands ApiControllerHelper a permission and one or two local delegates.
 * The first loads or builds the item and reports its home location through out. The second, for
 * write actions, sends a WcfGroupUpdate through GroupServiceUpdater on SystemService.mMediator
 * with the requester id and returns the ApiGroup that results. A group that is not found reports
 * location -1.
 */
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using ToolControlDatabase;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlService.Web_Service.Models;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Controllers
{
	[TokenAuthorizer]
	public class GroupsController : ApiController
	{
		// GET api/groups
		// GET api/groups?offset=*&limit=*
		[HttpGet]
		[Route("api/groups")]
		public HttpResponseMessage Get(int offset = 0, int limit = 50, string includes = null, bool? deactivated = null, int locationId = 1)
		{
			return ApiControllerHelper.GetHelper(Request, offset, limit, Permissions.VIEW_AUTHORIZED_GROUP_USERS,
				(DbConnection dbConnection, int off, int lim, out int count)
					=> {
							// The deactivated filter is nullable, so leaving it out passes null on
							// to the getter.
							var groupGetter = new WcfGroupUpdateGetter(dbConnection);
							return groupGetter.FilterBy(off, lim, out count, deactivated: deactivated, locationId: locationId)
						.Select((i) => new ApiGroup(i)).ToList();
					}, locationId: locationId, includes: includes);
		}

		// GET api/groups/5
		[HttpGet]
		[Route("api/groups/{id}")]
		public HttpResponseMessage Get(int id, string includes = null)
		{
			// Wraps GetItem in the delegate shape the helper expects, with id captured from the
			// route.
			ApiGroup taskGetItem(DbConnection dbConnection, out int locationId) => GetItem(dbConnection, id, out locationId);
			return ApiControllerHelper.GetHelper(Request, Permissions.VIEW_AUTHORIZED_GROUP_USERS,
				taskGetItem, includes: includes);
		}

		/// <summary>
		/// Returns null with locationId -1 when no row exists or the update has no Group; otherwise
		/// it returns the group's HomeLocationId.
		/// </summary>
		public static ApiGroup GetItem(DbConnection dbConnection, int id, out int locationId)
		{
			var getter = new WcfGroupUpdateGetter(dbConnection);
			// Set before the lookup so both early returns leave the -1 sentinel.
			locationId = -1;
			var group = getter.GetByPrimaryKey(id);
			if (group?.Group == null)
			{
				return null;
			}
			locationId = group.Group.HomeLocationId;
			return new ApiGroup(group);
		}

		// DELETE api/groups/5
		[Route("api/groups/{id}")]
		[HttpDelete]
		public HttpResponseMessage Delete(int id)
		{
			// Delete is a soft delete: it loads the plain group, sets Deactivated and wraps it in
			// a WcfGroupUpdate. The second delegate pushes that update through the same updater
			// used by POST and PATCH.
			return ApiControllerHelper.DeleteHelper(Request, Permissions.DELETE_GROUP, (DbConnection dbConnection, out int locationId) =>
				{
					var getter = new WcfGroupGetter(dbConnection);
					var group = getter.GetByPrimaryKey(id);
					if (group == null)
					{
						// A missing group gives null and -1, which are the values the helper
						// receives.
						locationId = -1;
						return null;
					}
					locationId = group.HomeLocationId;
					group.Deactivated = true;
					var update = new WcfGroupUpdate { Group = group };
					return update;
				}, (update, locationId, requesterId) =>
				{
					var manager = new UpdateManagers.GroupServiceUpdater(update);
					SystemService.mMediator.ExecuteUpdater(manager, requesterId);
					return new ApiGroup(update);
				});
		}

		// POST api/groups
		[HttpPost]
		[Route("api/groups")]
		public HttpResponseMessage Post(ModelWrapper<ApiGroup> group)
		{
			WcfGroupUpdate taskGetItem(DbConnection dbConnection, out int locationId)
			{
				var updateObject = group.Data.UpdateObject;
				// The id is forced to -1 whatever the client sent, so a POST cannot target an
				// existing group id.
				updateObject.Group.Id = -1;
				// The location comes from the posted HomeLocationId, because there is no stored
				// row yet.
				locationId = updateObject.Group.HomeLocationId;
				return updateObject;
			}
			object taskProcessUpdateObject(WcfGroupUpdate update, int locationId, int requesterId)
			{
				var manager = new UpdateManagers.GroupServiceUpdater(update);
				SystemService.mMediator.ExecuteUpdater(manager, requesterId);
				return new ApiGroup(update);
			}
			return ApiControllerHelper.PostHelper(group, Request, Permissions.DELETE_GROUP,
				taskGetItem, taskProcessUpdateObject);
		}

		// PATCH api/groups/5
		[HttpPatch]
		[Route("api/groups/{id}")]
		public HttpResponseMessage Patch(int id, ModelWrapper<ApiGroup> group)
		{
			WcfGroupUpdate taskGetItem(DbConnection dbConnection, out int locationId)
			{
				var getter = new WcfGroupUpdateGetter(dbConnection);
				var groupUpdate = getter.GetByPrimaryKey(id);
				// When no group exists for the id, the location falls back to -1 and null is
				// returned.
				locationId = groupUpdate?.Group.HomeLocationId ?? -1;
				return groupUpdate;
			}
			object taskProcessUpdateObject(WcfGroupUpdate update, int locationId, int requesterId)
			{
				var manager = new UpdateManagers.GroupServiceUpdater(update);
				SystemService.mMediator.ExecuteUpdater(manager, requesterId);
				return new ApiGroup(update);
			}
			return ApiControllerHelper.PatchHelper(id, group, Request, Permissions.MODIFY_AUTHORIZED_GROUP_USERS,
				taskGetItem, taskProcessUpdateObject);
		}

		public static string GetDocumentation()
		{
			return ApiGroup.GetDocumentation();
		}
	}
}
