/*
 * Lists permissions and looks up a single permission, each as a WcfCustomText whose display text
 * is built from localized parts and then wrapped in an ApiPermission. The list is rebuilt on every
 * request from the fixed permission groups plus one set and one clear entry for each ToolStatuses
 * value, then sorted by id and paged in memory. The single lookup does not build that list:
 * GetHeaders works out the same header parts from the id alone, including the status id for set
 * and clear permissions. Status names come from the database row where one exists, otherwise from
 * the localized enum string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using ToolControlService.Web_Service.Models;
using ToolControlSystem.Wcf;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlSystem;
using ToolControlSystem.Enums;
using System.Data.Common;
using ToolControlOperations.EventLog;
using LocalizedEnums = ToolControlSystem.LocalizedEnums;
using LocalizedText = ToolControlSystem.LocalizedText;
using System.Transactions;

namespace ToolControlService.Web_Service.Controllers
{
    [TokenAuthorizer]
    public class PermissionsController : ApiController
    {
        /// <summary>
        /// Takes three parts (section header, Set or Clear, status name) and renders as "Status
        /// (Set): &lt;status name&gt;".
        /// </summary>
        public static readonly string statusFormat = "{0} ({1}): {2}";
        /// <summary>
        /// Takes two parts (group header, permission name) and renders as "&lt;group header&gt;:
        /// &lt;permission name&gt;".
        /// </summary>
        public static readonly string headerFormat = "{0}: {1}";

        [HttpGet]
        [Route("api/permissions")]
        public HttpResponseMessage Get(int offset = 0, int limit = 50)
        {
            return ApiControllerHelper.GetHelper(Request, offset, limit, null,
                (DbConnection dbConnection, int off, int lim, out int count) =>
                {
                    List<WcfCustomText> allPermissions = GetCustomTextsForPermissions(dbConnection);
                    // Counted before paging, so the helper receives the total number of
                    // permissions and not just the page size.
                    count = allPermissions.Count();
                    // Sorting by Id makes the page contents depend only on ids, so the order in
                    // which groups and status entries were appended does not change what a given
                    // offset returns.
                    return allPermissions.OrderBy(x => x.Id).Skip(offset).Take(limit).Select(ct => new ApiPermission(ct)).ToList();
                }, EventLog.ROOT_LOCATION_ID);
        }

        private List<WcfCustomText> GetCustomTextsForPermissions(DbConnection dbConnection)
        {
            List<WcfCustomText> customTexts = new List<WcfCustomText>();
            customTexts.AddRange(CreateGroupedCustomTexts(new WcfCustomText(LocalizedEnums.EnumStrings.ResourceManager, "HotLinkTargetTypes_EmployeesTab"), PermissionsGroupings.EmployeeGroupPermissions));
            customTexts.AddRange(CreateGroupedCustomTexts(new WcfCustomText(LocalizedEnums.EnumStrings.ResourceManager, "HotLinkTargetTypes_LocationsTab"), PermissionsGroupings.LocationGroupPermissions));
            customTexts.AddRange(CreateGroupedCustomTexts(new WcfCustomText(LocalizedEnums.EnumStrings.ResourceManager, "HotLinkTargetTypes_GroupsTab"), PermissionsGroupings.GroupGroupPermissions));
            customTexts.AddRange(CreateGroupedCustomTexts(new WcfCustomText(LocalizedText.GUIStrings.ResourceManager, "Devices"), PermissionsGroupings.DeviceAccessGroupPermissions));
            customTexts.AddRange(CreateGroupedCustomTexts(new WcfCustomText(LocalizedText.GUIStrings.ResourceManager, "Status"), PermissionsGroupings.ToolStatusGroupPermissions));
            // Appends the set and clear entries for each status. This is the only step that reads
            // the database; the groups come from the in-code PermissionsGroupings lists.
            GetStatusValues(customTexts, dbConnection);
            customTexts.AddRange(CreateGroupedCustomTexts(new WcfCustomText(LocalizedText.GUIStrings.ResourceManager, "SystemConfiguration"), PermissionsGroupings.SystemGroupPermissions));
            customTexts.AddRange(CreateGroupedCustomTexts(new WcfCustomText(LocalizedEnums.EnumStrings.ResourceManager, "HotLinkTargetTypes_ToolsTab"), PermissionsGroupings.ToolGroupPermissions));
            customTexts.AddRange(CreateGroupedCustomTexts(new WcfCustomText(LocalizedText.GUIStrings.ResourceManager, "Reports"), PermissionsGroupings.ReportsGroupPermissions));

            return customTexts;
        }

        /// <summary>
        /// Each permission keeps its enum value as the id and gets the resource key
        /// "&lt;Permissions type name&gt;_&lt;member name&gt;". For a member named Foo that is
        /// "Permissions_Foo", shown after the shared group header through headerFormat.
        /// </summary>
        private List<WcfCustomText> CreateGroupedCustomTexts(WcfCustomText header, List<Permissions> permissions)
        {
            List<WcfCustomText> customTexts = new List<WcfCustomText>();
            foreach (Permissions permission in permissions)
            {
                WcfCustomText customText = WcfCustomText.CreateWcfCustomText((int)permission, headerFormat,
                    new List<WcfCustomText>() { header, new WcfCustomText(LocalizedEnums.EnumStrings.ResourceManager, $"{typeof(Permissions).Name}_{permission}") });
                customTexts.Add(customText);
            }
            return customTexts;
        }

        // get the list of tool statuses from the database
        // set permission is the status id - 1 + 1024 (and clear permission is the status id - 1 + 1152)
        private void GetStatusValues(List<WcfCustomText> customTexts, DbConnection dbConnection)
        {
            WcfCustomText wcfCustomTextSet = new WcfCustomText(LocalizedText.GUIStrings.ResourceManager, "Set");
            WcfCustomText wcfCustomTextClear = new WcfCustomText(LocalizedText.GUIStrings.ResourceManager, "Clear");
            // Read once per call, then searched in memory for each enum value.
            List<WcfStatusType> toolStatuses = new WcfStatusTypeGetter(dbConnection).GetAll();
            WcfCustomText statusHeader = new WcfCustomText(LocalizedText.GUIStrings.ResourceManager, "Status");

            // Iterates the enum rather than the database rows. A status row with no enum member
            // gets no permissions, and an enum member with no row falls back to its localized enum
            // name.
            foreach (int toolStatusId in Enum.GetValues(typeof(ToolStatuses)))
            {
                WcfCustomText statusText =
                    toolStatuses.FirstOrDefault(st => st.Id == toolStatusId)?.NameText ??
                    new WcfCustomText(LocalizedEnums.EnumStrings.ResourceManager, $"{typeof(ToolStatuses).Name}_{(ToolStatuses)toolStatusId}");
                List<WcfCustomText> header = new List<WcfCustomText>() { statusHeader, wcfCustomTextSet, statusText, };
                // Worked example: status id 1 maps to StatusSetBase itself and status id 3 maps to
                // StatusSetBase + 2. The clear entry uses StatusClearBase in the same way.
                WcfCustomText customText = WcfCustomText.CreateWcfCustomText(toolStatusId + ProfilePermissions.StatusSetBase - 1, statusFormat, header);
                customTexts.Add(customText);

                header = new List<WcfCustomText>() { statusHeader, wcfCustomTextClear, statusText, };
                customText = WcfCustomText.CreateWcfCustomText(toolStatusId + ProfilePermissions.StatusClearBase - 1, statusFormat, header);
                customTexts.Add(customText);
            }
        }

        [HttpGet]
        [Route("api/permissions/{id}")]
        public HttpResponseMessage Get(int id)
        {
            return ApiControllerHelper.GetHelper(Request, null, (DbConnection dbConnection, out int locationId) =>
            {
                // Passes -1 as the location, whereas the list route passes
                // EventLog.ROOT_LOCATION_ID.
                locationId = -1;
                return GetItem(dbConnection, id);
            });
        }

        public static ApiPermission GetItem(DbConnection dbConnection, int id)
        {
            // Only ids that are members of the Permissions enum are accepted. A computed status id
            // that has no enum member is therefore reported as not found here, even though the
            // list route returns it.
            if (!Enum.IsDefined(typeof(Permissions), id))
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.ObjectNotFound, ConditionLocations.API_SERVICE, "ID not found"));
            }

            // If it's not a hardcoded one, we'll have to do something customized
            int status = GetHeaders(id, out WcfCustomText header, out WcfCustomText header2);
            WcfCustomText headerCustom;
            // -1 means GetHeaders placed the id outside both status ranges, so it is shown as a
            // group permission with a single header.
            if (status == -1)
            {
                headerCustom = WcfCustomText.CreateWcfCustomText(id, headerFormat,
                    new List<WcfCustomText>() { header, new WcfCustomText(LocalizedEnums.EnumStrings.ResourceManager, $"{typeof(Permissions).Name}_{(Permissions)id}") });
            }
            else
            {
                // As in the list endpoint, the database name is preferred and a status with no row
                // falls back to the localized enum string.
                WcfCustomText statusText = new WcfStatusTypeGetter(dbConnection).GetByPrimaryKey(status)?.NameText ??
                    new WcfCustomText(LocalizedEnums.EnumStrings.ResourceManager, $"{typeof(ToolStatuses).Name}_{(ToolStatuses)status}");
                // header2 holds Set or Clear, matching the middle part of the list entry for the
                // same id.
                List<WcfCustomText> customTexts = new List<WcfCustomText>() { header, header2, statusText };
                headerCustom = WcfCustomText.CreateWcfCustomText(id, statusFormat, customTexts);
            }

            return new ApiPermission(headerCustom);
        }

        #region Get Headers
        /// <summary>
        /// Checks run in order and the first match wins, so an id that is in a group list and also
        /// in a status range gets the group header. Only the two status ranges set header2 and
        /// return a status id; every other case returns -1. The set range ends where the clear
        /// range begins, and the clear range stops below 1280. An id that matches nothing comes
        /// back with both headers null.
        /// </summary>
        private static int GetHeaders(int id, out WcfCustomText header, out WcfCustomText header2)
        {
            int toolStatusId = -1;
            header = null;
            header2 = null;

            if (PermissionsGroupings.EmployeeGroupPermissions.Contains((Permissions)id))
            {
                header = new WcfCustomText(LocalizedEnums.EnumStrings.ResourceManager, "HotLinkTargetTypes_EmployeesTab");
            }
            else if (PermissionsGroupings.LocationGroupPermissions.Contains((Permissions)id))
            {
                header = new WcfCustomText(LocalizedEnums.EnumStrings.ResourceManager, "HotLinkTargetTypes_LocationsTab");
            }
            else if (PermissionsGroupings.GroupGroupPermissions.Contains((Permissions)id))
            {
                header = new WcfCustomText(LocalizedEnums.EnumStrings.ResourceManager, "HotLinkTargetTypes_GroupsTab");
            }
            else if (PermissionsGroupings.DeviceAccessGroupPermissions.Contains((Permissions)id))
            {
                header = new WcfCustomText(LocalizedText.GUIStrings.ResourceManager, "Devices");
            }
            else if (PermissionsGroupings.ToolStatusGroupPermissions.Contains((Permissions)id))
            {
                header = new WcfCustomText(LocalizedText.GUIStrings.ResourceManager, "Status");
            }
            else if (id >= ProfilePermissions.StatusSetBase && id < ProfilePermissions.StatusClearBase)
            {
                header = new WcfCustomText(LocalizedText.GUIStrings.ResourceManager, "Status");
                header2 = new WcfCustomText(LocalizedText.GUIStrings.ResourceManager, "Set");
                // Reverses the mapping used in GetStatusValues: an id of StatusSetBase + 2 gives
                // status id 3.
                toolStatusId = id - ProfilePermissions.StatusSetBase + 1;
            }
            else if (id >= ProfilePermissions.StatusClearBase && id < 1280)
            {
                header = new WcfCustomText(LocalizedText.GUIStrings.ResourceManager, "Status");
                header2 = new WcfCustomText(LocalizedText.GUIStrings.ResourceManager, "Clear");
                // Same reversal for clear: an id of StatusClearBase + 4 gives status id 5.
                toolStatusId = id - ProfilePermissions.StatusClearBase + 1;
            }
            else if (PermissionsGroupings.SystemGroupPermissions.Contains((Permissions)id))
            {
                header = new WcfCustomText(LocalizedText.GUIStrings.ResourceManager, "SystemConfiguration");
            }
            else if (PermissionsGroupings.ToolGroupPermissions.Contains((Permissions)id))
            {
                header = new WcfCustomText(LocalizedEnums.EnumStrings.ResourceManager, "HotLinkTargetTypes_ToolsTab");
            }
            else if (PermissionsGroupings.ReportsGroupPermissions.Contains((Permissions)id))
            {
                header = new WcfCustomText(LocalizedText.GUIStrings.ResourceManager, "Reports");
            }
            return toolStatusId;
        }
        #endregion

        public static string GetDocumentation()
        {
            return ApiPermission.GetDocumentation();
        }
    }
}
