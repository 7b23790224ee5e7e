/*
 * Shared plumbing for the Web API controllers that turns list, single-item, enum, POST, PATCH and
 * DELETE calls into one request pipeline. Most calls go through RequestHelper, which reads the
 * requesting employee's id from the request properties, opens a database connection and runs a
 * lambda built by the calling helper. The enum helpers call ExceptionHelper directly and touch no
 * database. Each lambda validates its input, loads the record or page through a
 * controller-supplied delegate, and checks the employee's combined permissions at a location
 * before building JSON. Optional "includes" turn relationship references into side-loaded records,
 * with a per-record permission check for most types. ExceptionHelper then maps any exception
 * thrown along the way to an HTTP status and a logged error response.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using Common;
using ToolControlDatabase;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedEnums;
using ToolControlSystem.Wcf;
using ToolControlDatabase.Update;
using ToolControlService.Web_Service.Controllers;
using ToolControlService.Web_Service.Models;

namespace ToolControlService.Web_Service
{
    /// <summary>
    /// Stateless helpers; every method works only on its arguments, so controllers can call them
    /// concurrently.
    /// </summary>
    public static class ApiControllerHelper
    {
        /// <summary>
        /// Loads one record and reports, through locationId, the location where permissions for
        /// that record are checked; returning null makes the caller answer 404.
        /// </summary>
        public delegate T GetItemDelegate<T>(DbConnection dbConnection, out int locationId);
        /// <summary>
        /// Loads one page of records; count is passed to the root JSON node as the item count
        /// beside offset and limit.
        /// </summary>
        public delegate List<T> GetItemsDelegate<T>(DbConnection dbConnection, int offset, int limit, out int count) where T : IApiModel;
        /// <summary>
        /// Performs the change on the loaded item for the given location and requesting employee;
        /// the returned object is serialized, and null yields 204 No Content.
        /// </summary>
        public delegate object GetResultItemDelegate<T>(T post, int locationId, int requesterId);

        /// <summary>
        /// Wraps the single permission in a one-element list; locationId defaults to 1 and is the
        /// only location checked for the whole page.
        /// </summary>
        public static HttpResponseMessage GetHelper<T>(HttpRequestMessage request, int offset, int limit, Permissions permission, GetItemsDelegate<T> getItems, int locationId = 1, string includes = null) where T : IApiModel
        {
            return GetHelper(request, offset, limit, ConvertPermissionToList(permission), getItems, locationId, includes);
        }

        /// <summary>
        /// A null permission becomes a null list, which VerifyPermissions treats as "no check
        /// required".
        /// </summary>
        private static List<Permissions> ConvertPermissionToList(Permissions? permission)
        {
            List<Permissions> permissions = null;
            if (permission.HasValue)
            {
                permissions = new List<Permissions> { permission.Value };
            }

            return permissions;
        }

        /// <summary>
        /// Permissions are checked once, against the fixed locationId, before the page is loaded,
        /// not against each returned item's location.
        /// </summary>
        public static HttpResponseMessage GetHelper<T>(HttpRequestMessage request, int offset, int limit, List<Permissions> permissions, GetItemsDelegate<T> getItems, int locationId = 1, string includes = null) where T : IApiModel
        {
            // Deferred so that it runs inside RequestHelper with an open connection and the
            // authenticated employee id.
            Func<DbConnection, int, HttpResponseMessage> GetResponse = (dbConnection, employeeId) =>
            {
                // Validation happens inside the lambda so a bad offset or limit surfaces as a 400
                // through ExceptionHelper instead of escaping the controller.
                ValidateOffsetAndLimit(offset, limit);
                VerifyPermissions(dbConnection, employeeId, permissions, locationId);
                int itemCount;
                var items = getItems(dbConnection, offset, limit, out itemCount);
                // The include names are checked against the first item on the page, then resolved
                // across all items into one deduplicated list.
                List<IApiModel> includeData = GetIncludeData(dbConnection, employeeId, items, GetIncludeList(includes));
                var json = JsonHelpers.CreateRootNode(request.RequestUri, offset, limit, itemCount, items, includeData);
                return request.CreateResponse(HttpStatusCode.OK, json);
            };

            return RequestHelper(request, GetResponse);
        }

        /// <summary>
        /// Pages over every value of enum T without a database or employee id, so no token check
        /// applies. Example: a five-value enum with offset 2 and limit 10 returns the third to
        /// fifth values and reports a count of 5.
        /// </summary>
        public static HttpResponseMessage GetEnumHelper<T>(HttpRequestMessage request, int offset, int limit, Func<WcfCustomText, AbstractApiEnumModel<T>> apiGetter)
        {
            return ExceptionHelper(request, () =>
                {
                    ValidateOffsetAndLimit(offset, limit);
                    var items = Enum.GetValues(typeof(T));
                    // Convert.ToInt32 turns each enum value back into its number so
                    // GetLocalizedStringFromEnum can look up its localized text.
                    return request.CreateResponse(HttpStatusCode.OK, JsonHelpers.CreateRootNode(request.RequestUri, offset, limit, items.Length, items.Cast<T>().Skip(offset).Take(limit).Select(enumValue => GetLocalizedStringFromEnum(Convert.ToInt32(enumValue), apiGetter)).ToList()));
                }
            );
        }

        /// <summary>
        /// Offset 0 is allowed; a limit of 0 or less is rejected, so every page request asks for at
        /// least one item.
        /// </summary>
        private static void ValidateOffsetAndLimit(int offset, int limit)
        {
            if (offset < 0)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.ApiValidationError, ConditionLocations.API_OFFSET, "offset cannot be negative"));
            }

            if (limit <= 0)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.ApiValidationError, ConditionLocations.API_LIMIT, "limit must be positive integer"));
            }
        }

        /// <summary>
        /// Single-item variant: the item is loaded first and the permission is checked at the
        /// location the loader reports for it.
        /// </summary>
        public static HttpResponseMessage GetHelper<T>(HttpRequestMessage request, Permissions permission, GetItemDelegate<T> getItem, string includes = null) where T : IApiModel
        {
            var permissions = ConvertPermissionToList(permission);
            return GetHelper<T>(request, permissions, getItem, includes);
        }

        /// <summary>
        /// The permission lambda ignores the item, so the same list applies whatever record is
        /// found.
        /// </summary>
        public static HttpResponseMessage GetHelper<T>(HttpRequestMessage request, List<Permissions> permissions, GetItemDelegate<T> getItem, string includes = null) where T : IApiModel
        {
            Func<DbConnection, int, HttpResponseMessage> GetResponse = (dbConnection, employeeId) =>
            {
                int locationId;
                var item = GetItemAndVerifyPermissions(dbConnection, employeeId, (x) => permissions, getItem, out locationId);
                // The single item is wrapped in a list so the same include resolution as the paged
                // GET applies.
                List<IApiModel> includeData = GetIncludeData(dbConnection, employeeId, new List<T> { item }, GetIncludeList(includes));
                return request.CreateResponse(HttpStatusCode.OK, JsonHelpers.CreateItemNode(item, includeData));
            };
            return RequestHelper(request, GetResponse);
        }

        /// <summary>
        /// An id that enum T does not define makes the lookup return null, which becomes IdNotFound
        /// and a 404.
        /// </summary>
        public static HttpResponseMessage GetEnumHelper<T>(HttpRequestMessage request, int id, Func<WcfCustomText, AbstractApiEnumModel<T>> apiGetter)
        {
            return ExceptionHelper(request, () =>
                {
                    AbstractApiEnumModel<T> item = GetLocalizedStringFromEnum(id, apiGetter);
                    if (item == null)
                    {
                        throw new ToolControlException(new ConditionInfo(ConditionCodes.IdNotFound, ConditionLocations.API_GET_ENUM_ITEM, "Item not found"));
                    }

                    return request.CreateResponse(HttpStatusCode.OK, JsonHelpers.CreateItemNode(item));
                }
            );
        }

        /// <summary>
        /// Builds the resource key as the enum type name, an underscore and the value's name, for
        /// example "LogActions_" followed by the member name. Undefined ids are logged and return
        /// null instead of throwing.
        /// </summary>
        private static AbstractApiEnumModel<T> GetLocalizedStringFromEnum<T>(int id, Func<WcfCustomText, AbstractApiEnumModel<T>> apiGetter)
        {
            if (!Enum.IsDefined(typeof(T), id))
            {
                Log.Write(string.Format("API error getting localized string from enum {0}, not valid id value: {1}", typeof(T).Name, id));
                return null;
            }
            // Unboxing the boxed int to T requires T's underlying type to be int; formatting the
            // result yields the member name used in the key.
            var wcfCt = new WcfCustomText(EnumStrings.ResourceManager, string.Format("{0}_{1}", typeof(T).Name, (T)(object)id))
            {
                Id = id
            };
            return apiGetter(wcfCt);
        }

        /// <summary>
        /// DELETE carries no body, so no null or model-error check runs before the item is loaded.
        /// </summary>
        public static HttpResponseMessage DeleteHelper<T>(HttpRequestMessage request, Permissions permission, GetItemDelegate<T> getupdate, GetResultItemDelegate<T> getResult)
        {
            return ChangeHelper(request, ConvertPermissionToList(permission), getupdate, getResult);
        }

        /// <summary>
        /// getPermissions receives the loaded item, letting a controller ask for different
        /// permissions depending on the record being deleted.
        /// </summary>
        public static HttpResponseMessage DeleteHelper<T>(HttpRequestMessage request, Func<T, List<Permissions>> getPermissions, GetItemDelegate<T> getupdate, GetResultItemDelegate<T> getResult)
        {
            return ChangeHelper(request, getPermissions, getupdate, getResult);
        }

        /// <summary>
        /// A fixed permission is adapted to the per-item form by a lambda that ignores the item.
        /// </summary>
        public static HttpResponseMessage PostHelper<T, T_APIMODEL>(ModelWrapper<T_APIMODEL> postData, HttpRequestMessage request, Permissions permission, GetItemDelegate<T> getupdate, GetResultItemDelegate<T> getResult) where T_APIMODEL : IApiModel
        {
            Func<T, List<Permissions>> getPermissions = (update) => { return ConvertPermissionToList(permission); };
            return PostHelper(postData, request, getPermissions, getupdate, getResult);
        }

        /// <summary>
        /// The body is checked for null and for binding errors before the item is loaded.
        /// </summary>
        public static HttpResponseMessage PostHelper<T, T_APIMODEL>(ModelWrapper<T_APIMODEL> postData, HttpRequestMessage request, Func<T, List<Permissions>> getPermissions, GetItemDelegate<T> getUpdate, GetResultItemDelegate<T> getResult) where T_APIMODEL : IApiModel
        {
            return ChangeHelper(postData, request, getPermissions, getUpdate, getResult);
        }

        /// <summary>
        /// A fixed permission is adapted to the per-item form, as for POST.
        /// </summary>
        public static HttpResponseMessage PatchHelper<T, T_APIMODEL>(int id, ModelWrapper<T_APIMODEL> patchData, HttpRequestMessage request, Permissions permission, GetItemDelegate<T> getPatchUpdate, GetResultItemDelegate<T> getPatchResult) where T_APIMODEL : IApiModel
        {
            Func<T, List<Permissions>> getPermissions = (update) => { return ConvertPermissionToList(permission); };
            return PatchHelper(id, patchData, request, getPermissions, getPatchUpdate, getPatchResult);
        }

        /// <summary>
        /// Steps run in this order: body check, URL and body id match, item load, permission check
        /// at the item's location, copying the body onto the item, then getPatchResult.
        /// </summary>
        public static HttpResponseMessage PatchHelper<T, T_APIMODEL>(int id, ModelWrapper<T_APIMODEL> patchData, HttpRequestMessage request, Func<T, List<Permissions>> getPermissions, GetItemDelegate<T> getPatchUpdate, GetResultItemDelegate<T> getPatchResult) where T_APIMODEL : IApiModel
        {
            return ChangeHelper(patchData, request, getPermissions, (DbConnection dbConnection, out int locationId) =>
            {
                // A non-numeric body id makes int.Parse throw FormatException, which
                // ExceptionHelper maps to 400, like a mismatched id.
                if (id != int.Parse(patchData.Data.Id))
                {
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.ApiValidationError, ConditionLocations.API_BODY_PARAM, "Parameter ID in URL does not match ID in body of request"));
                }
                return getPatchUpdate(dbConnection, out locationId);
            }, (T item, int locationId, int requesterId) =>
            {
                // Attributes and relationships from the body are applied to the freshly loaded
                // item only after its permissions were verified.
                AbstractApiModel<T> patchData_TModel = patchData.Data as AbstractApiModel<T>;
                patchData_TModel.AssignAttributes(item, false);
                patchData_TModel.AssignRelationships(item, false);
                return getPatchResult(item, locationId, requesterId);
            });
        }

        /// <summary>
        /// Turns a constant permission list into a per-item function so the DELETE path shares the
        /// core ChangeHelper.
        /// </summary>
        private static HttpResponseMessage ChangeHelper<T>(HttpRequestMessage request, List<Permissions> permissions, GetItemDelegate<T> getupdate, GetResultItemDelegate<T> getResult)
        {
            Func<T, List<Permissions>> getPermissions = (item) => { return permissions; };
            return ChangeHelper(request, getPermissions, getupdate, getResult);
        }

        /// <summary>
        /// Adds a body check that runs inside the request lambda, after the employee id is known
        /// but before any database read.
        /// </summary>
        private static HttpResponseMessage ChangeHelper<T, T_APIMODEL>(ModelWrapper<T_APIMODEL> changeData, HttpRequestMessage request, Func<T, List<Permissions>> getPermissions, GetItemDelegate<T> getupdate, GetResultItemDelegate<T> getResult) where T_APIMODEL : IApiModel
        {
            Action nullChecker = () =>
            {
                if (changeData == null)
                {
                    // A null wrapper means the JSON could not be bound to the model; it is
                    // reported as ApiModelMismatch, so 400.
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.ApiModelMismatch, ConditionLocations.API_UPDATE_NULL, "Object of request was null. Make sure the json is properly formatted."));
                }
                else if (changeData.Data.Exceptions.Count() > 0)
                {
                    // Only the first error collected while reading the body is thrown;
                    // ExceptionHelper picks the status from its type.
                    throw changeData.Data.Exceptions[0];
                }
            };
            return ChangeHelper(request, getPermissions, getupdate, getResult, nullChecker);
        }

        /// <summary>
        /// Core of POST, PATCH and DELETE: optional body check, load the item with its location,
        /// verify permissions, then let getResult perform the change.
        /// </summary>
        private static HttpResponseMessage ChangeHelper<T>(HttpRequestMessage request, Func<T, List<Permissions>> getPermissions, GetItemDelegate<T> getupdate, GetResultItemDelegate<T> getResult, Action nullChecker = null)
        {
            Func<DbConnection, int, HttpResponseMessage> SaveResponse = (dbConnection, employeeId) =>
            {

                if (nullChecker != null)
                {
                    nullChecker.Invoke();
                }

                int locationId;
                var item = GetItemAndVerifyPermissions(dbConnection, employeeId, getPermissions, getupdate, out locationId);
                var returnData = getResult(item, locationId, employeeId);
                // A result object is returned with 200 in an item node; a null result gives 204
                // with empty content.
                if (returnData != null)
                {

                    return request.CreateResponse(HttpStatusCode.OK, JsonHelpers.CreateItemNode(returnData));
                }
                else
                {

                    return request.CreateResponse(HttpStatusCode.NoContent, string.Empty);
                }
             
            };

            return RequestHelper(request, SaveResponse);
        }

        /// <summary>
        /// Adapts a per-item optional single permission to the list form; a null from getPermission
        /// means no check.
        /// </summary>
        private static T GetItemAndVerifyPermissions<T>(DbConnection dbConnection, int employeeId, Func<T, Permissions?> getPermission, GetItemDelegate<T> getItem, out int locationId)
        {
            Func<T, List<Permissions>> getPermissions = (item) =>
            {
                return ConvertPermissionToList(getPermission(item));
            };
            return GetItemAndVerifyPermissions(dbConnection, employeeId, getPermissions, getItem, out locationId);
        }

        /// <summary>
        /// A missing item gives 404 before permissions are looked at; the permissions are computed
        /// from the loaded item and checked at the location the loader reported.
        /// </summary>
        private static T GetItemAndVerifyPermissions<T>(DbConnection dbConnection, int employeeId, Func<T, List<Permissions>> getPermissions, GetItemDelegate<T> getItem, out int locationId)
        {
            var item = getItem(dbConnection, out locationId);
            if (item == null)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.IdNotFound, ConditionLocations.API_GET_ITEM, "Item not found"));
            }
            var permissions = getPermissions(item);
            VerifyPermissions(dbConnection, employeeId, permissions, locationId);
            return item;
        }

        /// <summary>
        /// Convenience overload; a null permission skips the check entirely.
        /// </summary>
        public static void VerifyPermissions(DbConnection dbConnection, int employeeId, Permissions? permission, int locationId)
        {
            var permissions = ConvertPermissionToList(permission);
            VerifyPermissions(dbConnection, employeeId, permissions, locationId);
        }

        /// <summary>
        /// A null or empty list needs no database access. Otherwise the employee must hold every
        /// listed permission at the location; the first missing one is logged and answered with
        /// 401.
        /// </summary>
        public static void VerifyPermissions(DbConnection dbConnection, int employeeId, List<Permissions> permissions, int locationId)
        {
            if (permissions == null || permissions.Count() == 0)
            {
                return;
            }

            var profileDb = new ProfileDb(dbConnection, false);
            // The combined permissions are indexed by each permission's integer value.
            var empPermissions = profileDb.GetEmployeeCombinedPermissions(employeeId, locationId);
            foreach (var permission in permissions)
            {
                if (!empPermissions[(int)permission])
                {
                    Log.Write(string.Format("ApiControllerHelper_VerifyPermissions: Employee did not have permission: {0} at locationId: {1}", permission, locationId));
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.ApiEmpPermissionInvalid, ConditionLocations.API_EMP_PERMISSIONS, "Employee not authorized for action"));
                }
            }
        }

        /// <summary>
        /// The employee id must have been placed in the request properties under
        /// TokenAuthorizer.TOKEN_EMPLOYEE_ID; without it the call fails with 401 before any
        /// database work.
        /// </summary>
        private static HttpResponseMessage RequestHelper(HttpRequestMessage request, Func<DbConnection, int, HttpResponseMessage> responseGetter)
        {
            Func<HttpResponseMessage> respHelper = () =>
                {
                    object val;
                    if (!request.Properties.TryGetValue(TokenAuthorizer.TOKEN_EMPLOYEE_ID, out val))
                    {
                        throw new ToolControlException(new ConditionInfo(ConditionCodes.ApiEmpPermissionInvalid, ConditionLocations.API_EMP_ID, "Employee not authorized for action"));
                    }
                    // The stored value is unboxed directly, so it has to be a boxed int.
                    var employeeId = (int)val;

                    // One connection per request; it is disposed when the lambda returns, so
                    // everything the response needs must be read inside it.
                    using (var dbConnection = DalFactory.GetDbConnection(SystemService.Mediator_AdminInterface.DbConnectionString))
                    {
                        dbConnection.Open();
                        return responseGetter(dbConnection, employeeId);
                    }
                };
            return ExceptionHelper(request, respHelper);
        }

        /// <summary>
        /// Runs the response builder and converts any exception into an error response; the
        /// optional contentType replaces the error content's media type.
        /// </summary>
        public static HttpResponseMessage ExceptionHelper(HttpRequestMessage request, Func<HttpResponseMessage> responseGetter, MediaTypeHeaderValue contentType = null)
        {
            string message;
            HttpStatusCode statusCode;
            try
            {
                return responseGetter();
            }
            catch (ToolControlValidationException tcve)
            {
                message = tcve.Message;
                // Only the first validation error decides the status: a required login gives 401,
                // anything else 400.
                statusCode = tcve.ValidationErrors[0].Type == ValidationErrorTypes.ValidLoginRequired ? HttpStatusCode.Unauthorized : HttpStatusCode.BadRequest;
            }
            catch (ToolControlException tce)
            {
                // The message combines the condition's short display text and its details,
                // separated by a colon.
                message = tce.Condition.ShortDisplay + ": " + tce.Condition.Details;
                // Condition codes without a case here, including any new ones, fall through to
                // 500.
                switch (tce.Condition.Condition)
                {
                    case ConditionCodes.DatabaseUnavailable:
                        statusCode = HttpStatusCode.ServiceUnavailable;
                        break;
                    case ConditionCodes.NotSupported:
                        statusCode = HttpStatusCode.NotImplemented;
                        break;
                    case ConditionCodes.ApiValidationError:
                    case ConditionCodes.ApiModelMismatch:
                        statusCode = HttpStatusCode.BadRequest;
                        break;
                    case ConditionCodes.IdNotFound:
                        statusCode = HttpStatusCode.NotFound;
                        break;
                    case ConditionCodes.ApiEmpPermissionInvalid:
                        statusCode = HttpStatusCode.Unauthorized;
                        break;
                    case ConditionCodes.ApiLoginAttemptsExceeded:
                        statusCode = HttpStatusCode.Forbidden;
                        break;
                    default:
                        statusCode = HttpStatusCode.InternalServerError;
                        break;
                }
            }
            catch (NotSupportedException nse)
            {
                message = nse.Message;
                statusCode = HttpStatusCode.NotImplemented;
            }
            catch (FormatException fe)
            {
                message = fe.Message;
                statusCode = HttpStatusCode.BadRequest;
            }
            catch (Exception e)
            {
                message = e.Message;
                statusCode = HttpStatusCode.InternalServerError;
            }

            // Every mapped error is logged with URI, method, status and message before the
            // response is built.
            Log.Write(string.Format("API Controller error {0}({1}): {2}/{3}", request.RequestUri, request.Method, statusCode, message));
            // The client message gets the method and request URI appended in parentheses after the
            // error text.
            var errResponse = request.CreateErrorResponse(statusCode, string.Format("{0} ({1}:{2})", message, request.Method, request.RequestUri));
            if (contentType != null)
            {
                errResponse.Content.Headers.ContentType = contentType;
            }
            return errResponse;
        }

        /// <summary>
        /// Returns null when nothing was requested or there are no items. Example: two tools that
        /// both reference the same employee, requested with include "employees", produce one
        /// employee record.
        /// </summary>
        private static List<IApiModel> GetIncludeData<T>(DbConnection dbConnection, int employeeId, List<T> items, List<string> includes) where T : IApiModel
        {
            if (includes == null || includes.Count == 0 || items == null || items.Count == 0)
            {
                return null;
            }

            // The supported names come from the first item only, which assumes every item in the
            // list is of the same model type.
            var includeSupportedRelationshipNames = items.First().GetRelationshipDefinitions_Name().Where(def => def.IncludeSupported)
                .Select(def => def.Name).ToList();
            var unsupportedInclude = includes.FirstOrDefault(include => !includeSupportedRelationshipNames.Contains(include));
            // An unsupported include name becomes NotSupportedException, which ExceptionHelper
            // maps to 501.
            if (unsupportedInclude != null)
            {
                throw new NotSupportedException("Include type " + unsupportedInclude + " not supported.");
            }

            var apiRelationships = new List<ApiRelationship>();
            var comparer = new ApiRelationshipComparer();
            // Items without the requested relationship, or whose relationship is null, contribute
            // nothing.
            foreach (var item in items)
            {
                foreach (var include in includes)
                {
                    if (item.RelationshipDictionary.ContainsKey(include))
                    {
                        var relationship = item.RelationshipDictionary[include];

                        if (relationship != null)
                        {
                            List<ApiRelationship> apiRelList = GetApiRelationships(relationship);

                            foreach (var apiRel in apiRelList)
                            {
                                // ApiRelationshipComparer decides equality, so a record referenced
                                // by several items is fetched and returned once.
                                if (!apiRelationships.Contains(apiRel, comparer))
                                {
                                    apiRelationships.Add(apiRel);
                                }
                            }
                        }
                    }
                }
            }
            // Sorting by type then id makes the included array's order independent of item order.
            var includeRelationships = apiRelationships.OrderBy(x => x.Type).ThenBy(x => x.Id).ToList();

            var includeData = new List<IApiModel>();
            // Each included record needs the read permission that its own controller's GET asks
            // for, at that record's location.
            int includeLocationId;
            // Type strings here come from the relationship data, not from the include names
            // checked above.
            foreach (var includeRelationship in includeRelationships)
            {
                switch (includeRelationship.Type)
                {
                    // Enum-backed types are built from localized resource text without a database
                    // read or permission check.
                    case "logactions":
                        var logAction = GetLocalizedStringFromEnum<LogActions>(includeRelationship.Id, (ct) =>
                            { return new ApiLogAction(ct); });
                        includeData.Add(logAction);
                        break;

                    case "employees":
                        // The location reported by each controller's GetItem is where the read
                        // permission is verified.
                        var employee = EmployeesController.GetItem(dbConnection, includeRelationship.Id, out includeLocationId);
                        // Uses the same permission list as the employees GET, so includes cannot
                        // return more than a direct request.
                        VerifyPermissions(dbConnection, employeeId, EmployeesController.mEmployeeGetPermissions, includeLocationId);
                        includeData.Add(employee);
                        break;

                    case "tools":
                        var tool = ToolsController.GetItem(dbConnection, includeRelationship.Id, out includeLocationId);
                        VerifyPermissions(dbConnection, employeeId, Permissions.ReadDevice | Permissions.ReadTool, includeLocationId);
                        includeData.Add(tool);
                        break;

                    case "locations":
                        var location = LocationsController.GetItem(dbConnection, includeRelationship.Id, out includeLocationId);
                        VerifyPermissions(dbConnection, employeeId, Permissions.View, includeLocationId);
                        includeData.Add(location);
                        break;

                    case "locationgenerics":
                        // Types fetched with a discarded location are added without any permission
                        // check.
                        var locationGeneric = LocationGenericsController.GetItem(dbConnection, includeRelationship.Id, out _);
                        includeData.Add(locationGeneric);
                        break;

                    case "groups":
                        var group = GroupsController.GetItem(dbConnection, includeRelationship.Id, out includeLocationId);
                        VerifyPermissions(dbConnection, employeeId, Permissions.VIEW_AUTHORIZED_GROUP_USERS, includeLocationId);
                        includeData.Add(group);
                        break;

                    case "mastertools":
                        var mastertool = MasterToolsController.GetItem(dbConnection, includeRelationship.Id, out _);
                        includeData.Add(mastertool);
                        break;

                    case "defaulttools":
                        var defaulttool = DefaultToolsController.GetItem(dbConnection, includeRelationship.Id, out _);
                        includeData.Add(defaulttool);
                        break;

                    case "issuedtools":
                        var issuedtool = IssuedToolsController.GetItem(dbConnection, includeRelationship.Id, out includeLocationId);
                        VerifyPermissions(dbConnection, employeeId, Permissions.VIEW_TOOL_ISSUING, includeLocationId);
                        includeData.Add(issuedtool);
                        break;

                    case "toolstatuses":
                        var toolstatus = ToolStatusesController.GetItem(dbConnection, includeRelationship.Id, out includeLocationId);
                        VerifyPermissions(dbConnection, employeeId, Permissions.View_Tool, includeLocationId);
                        includeData.Add(toolstatus);
                        break;

                    case "toolmaintenancesfortool":
                        var toolmaintfortool = ToolMaintenancesForToolController.GetItem(dbConnection, includeRelationship.Id, out includeLocationId);
                        VerifyPermissions(dbConnection, employeeId, Permissions.ReadDevice | Permissions.ReadToolMaintenance, includeLocationId);
                        includeData.Add(toolmaintfortool);
                        break;

                    case "issuebehaviors":
                        var issueBehavior = GetLocalizedStringFromEnum<IssueBehavior>(includeRelationship.Id, (ct) =>
                            { return new ApiIssueBehavior(ct); });
                        includeData.Add(issueBehavior);
                        break;

                    case "languages":
                        var languageById = GetLocalizedStringFromEnum<Languages>(includeRelationship.Id, (ct) =>
                            { return new ApiLanguage(ct); });
                        includeData.Add(languageById);
                        break;

                    case "temporarybadges":
                        var temporarybadge = TemporaryBadgesController.GetItem(dbConnection, includeRelationship.Id, out includeLocationId);
                        // Default-valued Permissions instance, passed as the single permission to
                        // check for temporary badges.
                        VerifyPermissions(dbConnection, employeeId, new Permissions(), includeLocationId);
                        includeData.Add(temporarybadge);
                        break;

                    case "profiles":
                        var profile = ProfilesController.GetItem(dbConnection, includeRelationship.Id, out _);
                        includeData.Add(profile);
                        break;
                    case "locationtemplates":
                        var loctemplate = LocationTemplateController.GetItem(dbConnection, includeRelationship.Id, out _);
                        includeData.Add(loctemplate);
                        break;

                    case "locationtypes":
                        var locationtype = GetLocalizedStringFromEnum<LocationTypes>(includeRelationship.Id, (ct) =>
                            { return new ApiLocationType(ct); });
                        includeData.Add(locationtype);
                        break;

                    case "devices":
                        var device = DevicesController.GetItem(dbConnection, includeRelationship.Id, out includeLocationId);
                        VerifyPermissions(dbConnection, employeeId, Permissions.DeviceGet, includeLocationId);
                        includeData.Add(device);
                        break;

                    case "maintenancetypes":
                        var maintenancetype = MaintenanceTypesController.GetItem(dbConnection, includeRelationship.Id, out _);
                        includeData.Add(maintenancetype);
                        break;

                    case "toolmaintenancesformastermaintance":
                        var toolmaintenancesformastermaintenance = ToolMaintenancesForMasterMaintenanceController.GetItem(dbConnection, includeRelationship.Id, out _);
                        includeData.Add(toolmaintenancesformastermaintenance);
                        break;

                    case "mastermaintenances":
                        var mastermaintenance = MasterMaintenanceController.GetItem(dbConnection, includeRelationship.Id, out _);
                        includeData.Add(mastermaintenance);
                        break;

                    case "units":
                        var unit = UnitsController.GetItem(dbConnection, includeRelationship.Id, out _);
                        includeData.Add(unit);
                        break;

                    case "permissions":
                        // This loader reports no location, so the record is added without a
                        // permission check.
                        var permission = PermissionsController.GetItem(dbConnection, includeRelationship.Id);
                        includeData.Add(permission);
                        break;

                    case "customtext":
                        var customText = CustomTextController.GetItem(dbConnection, includeRelationship.Id, out _);
                        includeData.Add(customText);
                        break;
                    case "verification":
                        var verification =  VerificationsController.GetItem(dbConnection, includeRelationship.Id, out _);
                        includeData.Add(verification);
                        break;
                    case "statustypes":
                        var statusType = StatusTypeController.GetItem(dbConnection, includeRelationship.Id, out _);
                        includeData.Add(statusType);
                        break;
                    // A relationship type with no case here is logged and fails the whole request
                    // with 501, even though its include name passed the earlier check.
                    default:
                        Log.Write("API: Include type " + includeRelationship.Type + " not supported.");
                        throw new NotSupportedException("API: Include type " + includeRelationship.Type + " not supported.");
                }
            }
            return includeData;
        }

        /// <summary>
        /// The relationship's data member is either a single dictionary (to-one) or a sequence of
        /// dictionaries (to-many); any other shape, including null data, throws and gives 500.
        /// </summary>
        private static List<ApiRelationship> GetApiRelationships(dynamic relationship)
        {
            object data = relationship.data;
            List<IDictionary<string, object>> dataObjects;
            IDictionary<string, object> singleObject = data as IDictionary<string, object>;
            if (singleObject != null)
            {
                dataObjects = new List<IDictionary<string, object>> { singleObject };
            }
            else
            {
                var multipleObjects = data as IEnumerable<IDictionary<string, object>>;
                if (multipleObjects == null)
                {
                    throw new InvalidOperationException("Relationship data has an unexpected format.");
                }
                dataObjects = multipleObjects.ToList();
            }
            // An id stored as a string is parsed, for example "12" becomes 12; otherwise it is
            // unboxed as int. The type string is copied as is.
            return dataObjects.Select(r => new ApiRelationship()
            {
                Id = r["id"] as string != null ? int.Parse((string)r["id"]) : (int)r["id"],
                Type = (string)r["type"],
            }).ToList();
        }

        /// <summary>
        /// A null or empty string means no includes. For example "tools, employees" becomes
        /// ["tools", "employees"] after trimming.
        /// </summary>
        private static List<string> GetIncludeList(string includes)
        {
            List<string> includesList = null;
            if (!string.IsNullOrEmpty(includes))
            {
                try
                {
                    // Empty entries are kept, so a trailing comma yields an empty name that then
                    // fails the supported-name check.
                    includesList = includes.Split(',').Select((n) => n.Trim()).ToList();
                }
                catch
                {
                    Log.Write("Get failed to parse includes string into list of include types: " + includes);
                    // Any failure while splitting is rethrown as FormatException so the client
                    // gets 400.
                    throw new FormatException("Failed to parse includes string.  Make sure this field is a comma delimited string.");
                }
            }

            return includesList;
        }
    }
}
