/*
 * Web API endpoints for temporary badges, which are stored on employee records rather than
 * separately. Reads go through ApiControllerHelper with a loader delegate. Writes load the
 * employee, change its TemporaryBadge and send a WcfEmployeeUpdate through the mediator's
 * EmployeeServiceUpdater. Each write helper gets two delegates: the first finds the target and its
 * location, and the second applies the change. The {id} route value is an employee primary key
 * throughout, not a badge key.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlService.UpdateManagers;
using ToolControlService.Web_Service.Models;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using EventLog = ToolControlOperations.EventLog.EventLog;

namespace ToolControlService.Web_Service.Controllers
{
    [TokenAuthorizer]
    public class TemporaryBadgesController : ApiController
    {
      [Route("api/temporarybadges")]
      [HttpGet]
      public HttpResponseMessage Get(int offset = 0, int limit = 50, string includes = null)
      {
        // The list query runs with a default Permissions value at the root location, and the
        // lambda only adapts GetItems to the helper's delegate shape with its out count.
        return ApiControllerHelper.GetHelper(this.Request, offset, limit, new Permissions(), (DbConnection dbConnection, int off, int lim, out int count) => GetItems(dbConnection, off, lim, out count), EventLog.ROOT_LOCATION_ID, includes);
      }

      internal static List<ApiTemporaryBadge> GetItems(
        DbConnection dbConnection,
        int off,
        int lim,
        out int count)
      {
        // GetAll reads the page given by off and lim and sets count, and each WcfTemporaryBadge is
        // wrapped as an ApiTemporaryBadge.
        return new WcfTemporaryBadgeGetter(dbConnection).GetAll(off, lim, out count).Select(e => new ApiTemporaryBadge(e)).ToList();
      }

      [Route("api/temporarybadges/{id}")]
      [HttpGet]
      public HttpResponseMessage Get(int id, string includes = null)
      {
        return ApiControllerHelper.GetHelper(this.Request, new Permissions(), (DbConnection dbConnection, out int locationId) => GetItem(dbConnection, id, out locationId), includes);
      }

      /// <summary>
      /// Looks up the employee by id and returns that employee's badge, so null comes back both for
      /// an unknown employee and for an employee without a badge.
      /// </summary>
      public static ApiTemporaryBadge GetItem(
        DbConnection dbConnection,
        int id,
        out int locationId)
      {
        // Stays -1 only when no employee is found; otherwise the employee's home location is
        // reported even when no badge exists.
        locationId = -1;
        WcfEmployee employee = new WcfEmployeeGetter(dbConnection).GetByPrimaryKey(id);
        if (employee == null)
          return null;
        locationId = employee.HomeLocationId;
        WcfTemporaryBadge temporaryBadge = employee.TemporaryBadge;
        return temporaryBadge != null ? new ApiTemporaryBadge(temporaryBadge) : null;
      }

      [Route("api/temporarybadges/{id}")]
      [HttpDelete]
      public HttpResponseMessage Delete(int id)
      {
        // Deleting clears TemporaryBadge on the loaded employee and sends the whole employee back
        // as an update, rather than removing a badge row directly.
        return ApiControllerHelper.DeleteHelper(this.Request, Permissions.CreateUpdateEmployee, (DbConnection dbConnection, out int locationId) =>
        {
          WcfEmployee employee = new WcfEmployeeGetter(dbConnection).GetByPrimaryKey(id);
          // A missing employee and an employee with no badge are handled the same way, with a null
          // update and location -1.
          if (employee == null || employee.TemporaryBadge == null)
          {
            locationId = -1;
            return null;
          }
          locationId = employee.HomeLocationId;
          employee.TemporaryBadge = null;
          WcfEmployeeUpdate employeeUpdate = new WcfEmployeeUpdate();
          employeeUpdate.Employee = employee;
          return employeeUpdate;
        }, (update, locationId, requesterId) =>
        {
          // The update carries the employee with TemporaryBadge set to null, and the response body
          // from this delegate is null.
          SystemService.mMediator.ExecuteUpdater(new EmployeeServiceUpdater(update), requesterId);
          return null;
        });
      }

      [Route("api/temporaryBadges")]
      [HttpPost]
      public HttpResponseMessage Post(ModelWrapper<ApiTemporaryBadge> tempBadge)
      {
        return ApiControllerHelper.PostHelper(tempBadge, this.Request, Permissions.CreateUpdateEmployee, (DbConnection dbConnection, out int locationId) =>
        {
          WcfTemporaryBadge updateObject = tempBadge.Data.UpdateObject;
          // Employee IDs below 1 are rejected before any lookup, so a body with EmployeeId 0 fails
          // here without reading the database.
          if (updateObject.EmployeeId < 1)
            throw new ToolControlException(new ConditionInfo(ConditionCodes.InvalidParameter, ConditionLocations.TemporaryBadgesPost, "Invalid employee ID"));
          WcfEmployeeUpdate wcfEmployeeUpdate = new WcfEmployeeUpdate();
          wcfEmployeeUpdate.Employee = new WcfEmployeeGetter(dbConnection).GetByPrimaryKey(updateObject.EmployeeId);
          if (wcfEmployeeUpdate.Employee == null)
            throw new ToolControlException(new ConditionInfo(ConditionCodes.InvalidParameter, ConditionLocations.TemporaryBadgesPost, "Invalid employee ID"));
          // Assigning the posted badge replaces any badge the employee already had, so POST also
          // acts as an overwrite.
          wcfEmployeeUpdate.Employee.TemporaryBadge = updateObject;
          locationId = wcfEmployeeUpdate.Employee.HomeLocationId;
          return wcfEmployeeUpdate;
        }, (update, locationId, requesterId) =>
        {
          SystemService.mMediator.ExecuteUpdater(new EmployeeServiceUpdater(update), requesterId);
          // The response is built from the badge object on the update after the updater has run.
          return new ApiTemporaryBadge(update.Employee.TemporaryBadge);
        });
      }

      [Route("api/temporarybadges/{id}")]
      [HttpPatch]
      public HttpResponseMessage Patch(int id, ModelWrapper<ApiTemporaryBadgePatch> tempBadge)
      {
        // Declared outside both lambdas so the second can reuse the employee record that the first
        // loaded; the second therefore depends on the first having run.
        WcfEmployeeUpdate employeeUpdate = null;
        return ApiControllerHelper.PatchHelper(id, tempBadge, this.Request, Permissions.CreateUpdateEmployee, (DbConnection dbConnection, out int locationId) =>
        {
          // WcfEmployeeUpdateGetter returns an employee update wrapper here rather than a bare
          // employee.
          employeeUpdate = new WcfEmployeeUpdateGetter(dbConnection).GetByPrimaryKey(id);
          if (employeeUpdate.Employee == null)
            throw new ToolControlException(new ConditionInfo(ConditionCodes.InvalidParameter, ConditionLocations.TemporaryBadgesPatch, "Invalid employee ID"));
          if (employeeUpdate.Employee.TemporaryBadge == null)
            throw new ToolControlException(new ConditionInfo(ConditionCodes.InvalidParameter, ConditionLocations.TemporaryBadgesPatch, "Employee does not have a temporary badge to patch"));
          locationId = employeeUpdate?.Employee.HomeLocationId ?? EventLog.ROOT_LOCATION_ID;
          // The existing badge is handed to PatchHelper, and the second delegate receives the
          // object to store as update.
          return employeeUpdate.Employee?.TemporaryBadge;
        }, (update, locationId, requesterId) =>
        {
          // The patched badge is put back on the captured employee before the whole employee
          // update is executed.
          employeeUpdate.Employee.TemporaryBadge = update;
          SystemService.mMediator.ExecuteUpdater(new EmployeeServiceUpdater(employeeUpdate), requesterId);
          return new ApiTemporaryBadge(employeeUpdate.Employee.TemporaryBadge);
        });
      }

      public static string GetDocumentation() => ApiTemporaryBadge.GetDocumentation();
    }
}
