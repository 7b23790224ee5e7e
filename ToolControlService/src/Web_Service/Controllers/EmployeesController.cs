/*
 * Exposes employees with list, single-item, create, partial-update and soft-delete actions. Reads
 * go through ApiControllerHelper.GetHelper with the Read and Notifications permissions. Writes
 * hand local functions to DeleteHelper, PostHelper or PatchHelper: one loads or builds a
 * WcfEmployeeUpdate and reports a location id, and another runs EmployeeServiceUpdater through the
 * mediator under the requester's id and returns an ApiEmployee built from the update. Delete sets
 * Deactivated instead of removing the record, and Patch adds a permission check at the new
 * location when the home location changes.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using ToolControlOperations.EventLog;
using ToolControlService.UpdateManagers;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using ToolControlService.Web_Service.Models;
using ToolControlDatabase.Getters;

namespace ToolControlService.Web_Service.Controllers
{
    /// <summary>
    /// A Controller for the <see cref="WcfEmployee"/> object type.
    /// </summary>
    [TokenAuthorizer]
    public class EmployeesController : ApiController
    {
        /// <summary>
        /// Gets a list of employees.
        /// </summary>
        [HttpGet]
        [Route("api/employees")]
        public HttpResponseMessage Get(int offset = 0, int limit = 50, string includes = null, string customerId = null,
            int locationId = 1)
        {
            // The list is filtered by both customerId and locationId, and the same locationId is
            // handed to GetHelper.
            return ApiControllerHelper.GetHelper(Request, offset, limit, mEmployeeGetPermissions,
                (DbConnection dbConnection, int off, int lim, out int count) =>
                {
                    WcfEmployeeUpdateGetter getter = new WcfEmployeeUpdateGetter(dbConnection);
                    return getter.FilterBy(off, lim, out count, customerId, locationId)
                        .Select(e => new ApiEmployee(e)).ToList();
                }, locationId, includes);
        }

        /// <summary>
        /// Gets a specific <see cref="WcfEmployee"/>.
        /// </summary>
        [HttpGet]
        [Route("api/employees/{id}")]
        public HttpResponseMessage Get(int id, string includes = null)
        {
            return ApiControllerHelper.GetHelper(Request, mEmployeeGetPermissions, (DbConnection dbConnection, out int locationId) =>
            {
                return GetItem(dbConnection, id, out locationId);
            }, includes);
        }

        public static ApiEmployee GetItem(DbConnection dbConnection, int id, out int locationId)
        {
            var getter = new WcfEmployeeUpdateGetter(dbConnection);
            var wcfUpdate = getter.GetByPrimaryKey(id);
            if (wcfUpdate != null)
            {
                // The employee's home location becomes the location reported back to GetHelper.
                locationId = wcfUpdate.Employee.HomeLocationId;
                return new ApiEmployee(wcfUpdate);
            }
            locationId = -1;
            return null;
        }
        
        [Route("api/employees/{id}"), HttpDelete]
        public HttpResponseMessage Delete(int id)
        {
            // Deletion is a soft delete: the employee is loaded, flagged Deactivated and wrapped
            // in a new update, so the record stays and is only marked inactive.
            WcfEmployeeUpdate GetItemFunc(DbConnection dbConnection, out int locationId)
            {
                //get, deactivate, return update
                WcfEmployee employee = new WcfEmployeeGetter(dbConnection).GetByPrimaryKey(id);
                if (employee == null)
                {
                    // A null item with locationId -1 tells DeleteHelper that the id is unknown.
                    locationId = -1;
                    return null;
                }
                locationId = employee.HomeLocationId;
                employee.Deactivated = true;
                return new WcfEmployeeUpdate{ Employee = employee };
            }

            object SendItemFunc(WcfEmployeeUpdate update, int locationId, int requesterId)
            {
                //update
                EmployeeServiceUpdater updateManager = new EmployeeServiceUpdater(update);
                SystemService.mMediator.ExecuteUpdater(updateManager, requesterId);
                return new ApiEmployee(update);
            }

            // Deletion asks for Permissions.Update, matching that it is carried out as an update.
            return ApiControllerHelper.DeleteHelper(Request, Permissions.Update, GetItemFunc, SendItemFunc);
        }
        
        [HttpPost]
        [Route("api/employees")]
        public HttpResponseMessage Post(ModelWrapper<ApiEmployee> employee)
        {
            // Creating an employee always asks for both Update and Create, whatever the posted
            // update contains.
            List<Permissions> GetPermissions(WcfEmployeeUpdate update) => new List<Permissions>{Permissions.Update, Permissions.Create};
            WcfEmployeeUpdate GetItemFunc(DbConnection dbConnection, out int locationId)
            {
                var update = employee.Data.UpdateObject;
                // Any Id sent in the body is overwritten with -1 before the updater runs.
                update.Employee.Id = -1; //just to be safe.
                // The new employee's own home location is the location reported to PostHelper.
                locationId = update.Employee.HomeLocationId;
                return update;
            }

            object SendItemFunc(WcfEmployeeUpdate update, int locationId, int requesterId)
            {                
                EmployeeServiceUpdater updateManager = new EmployeeServiceUpdater(update);
                SystemService.mMediator.ExecuteUpdater(updateManager, requesterId);
                return new ApiEmployee(update);
            }

            return ApiControllerHelper.PostHelper(employee, 
                Request, GetPermissions, GetItemFunc, SendItemFunc);
        }

        [HttpPatch]
        [Route("api/employees/{id}")]
        public HttpResponseMessage Patch(int id, ModelWrapper<ApiEmployee> employee)
        {          
            // employeeData is captured by the local functions below.
            ApiEmployee employeeData = employee?.Data;

            // Patch permissions depend on which attributes and relationships the body changes, as
            // worked out by GetPatchPermissions against the loaded update.
            List<Permissions> GetPermissions(WcfEmployeeUpdate update) => employeeData.GetPatchPermissions(update, ApiEmployee.AttributeDefinitions, ApiEmployee.RelationshipDefinitions);

            WcfEmployeeUpdate GetItemFunc(DbConnection dbConnection, out int locationId)
            {
                WcfEmployeeUpdate update = new WcfEmployeeUpdateGetter(dbConnection).GetByPrimaryKey(id);
                // An unknown id falls back to the root location, not the -1 that GetItem uses.
                locationId = update?.Employee.HomeLocationId ?? EventLog.ROOT_LOCATION_ID;
                // Moving an employee also needs Update permission at the destination, in addition
                // to the permissions from GetPermissions.
                if (HomeLocationWillBeUpdated(employeeData, update, out int newHomeLocationId))
                {
                    Request.Properties.TryGetValue(TokenAuthorizer.TOKEN_EMPLOYEE_ID, out var requesterIdObject);
                    ApiControllerHelper.VerifyPermissions(dbConnection, (int)requesterIdObject, Permissions.Update, newHomeLocationId);
                }

                return update;
            }

            object SendItemFunc(WcfEmployeeUpdate update, int locationId, int requesterId)
            {
                EmployeeServiceUpdater updateManager = new EmployeeServiceUpdater(update);
                SystemService.mMediator.ExecuteUpdater(updateManager, requesterId);
                return new ApiEmployee(update);
            }

            return ApiControllerHelper.PatchHelper(id, employee, Request, GetPermissions, GetItemFunc, SendItemFunc);
        }

        /// <summary>
        /// Returns true if this employee update HomeLocation's Id has been updated.
        /// </summary>
        /// <param name="newHomeLocationId">If true, out parameter is the new location id. Otherwise, out parameter is -1.</param>
        private bool HomeLocationWillBeUpdated(ApiEmployee employeeData, WcfEmployeeUpdate update, out int newHomeLocationId)
        {
            newHomeLocationId = -1;
            // Only a body that names the homelocation relationship, against an existing update,
            // can count as a move.
            if (update != null && employeeData.RelationshipDictionary != null
                               && employeeData.RelationshipDictionary.ContainsKey("homelocation"))
            {
                int? oldHomeLocationId = update.Employee?.HomeLocationId;
                string newHomeLocationIdString = employeeData.RelationshipDictionary["homelocation"]?.ToString();
                // Example: with old home 3, a homelocation value of "7" returns true with 7, "3"
                // returns false, and text that does not parse returns false.
                if (!string.IsNullOrEmpty(newHomeLocationIdString) 
                    && int.TryParse(newHomeLocationIdString, out newHomeLocationId) 
                    && newHomeLocationId != oldHomeLocationId)
                {
                    return true;
                }
            }

            return false;
        }

        public static string GetDocumentation()
        {
            return ApiEmployee.GetDocumentation();
        }

        /// <summary>
        /// Both GET routes use these two permissions; the field is internal, so other code in the
        /// assembly can see it.
        /// </summary>
        internal static readonly List<Permissions> mEmployeeGetPermissions = new List<Permissions> { Permissions.Read, Permissions.Notifications };
    }
}
