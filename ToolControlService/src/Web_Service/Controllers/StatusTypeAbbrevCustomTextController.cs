/*
 * Patches the abbreviation custom text of a status type, where id identifies the custom text
 * rather than the status type. The loader finds the owning status type and hands its AbbrevText to
 * PatchHelper. The sender puts the patched text back on that status type and saves the whole
 * status type through StatusTypeServiceUpdater. Both local functions share the captured
 * wcfStatusType, so the loader must run before the sender.
 */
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
using ToolControlSystem;

namespace ToolControlService.Web_Service.Controllers
{
    [TokenAuthorizer]
    public class StatusTypeAbbrevCustomTextController : ApiController
    {
        

        [HttpPatch]
        public HttpResponseMessage Patch(int id, ModelWrapper<ApiCustomText> abbrevText)
        {
            // Placeholder until the loader replaces it with the stored status type; the sender
            // writes onto whatever object this variable holds.
            WcfStatusType wcfStatusType = new WcfStatusType();
            WcfCustomText GetItemFunc(DbConnection dbConnection, out int locationId)
            {
                wcfStatusType = new WcfStatusTypeGetter(dbConnection).GetByCustomTextAbbrevId(id);
                // An id that belongs to no abbreviation text throws an InvalidParameter condition
                // instead of returning null.
                if (wcfStatusType == null)
                {
                    throw new ToolControlException(new ConditionInfo(
                            ConditionCodes.InvalidParameter,
                            ConditionLocations.WebSrvStatusTypeAbbrevCustomText,
                            $"The custom text ID is not associated with a status type name abbreviation"));
                }

                locationId = EventLog.ROOT_LOCATION_ID;
                return wcfStatusType.AbbrevText;
            }

            object SendItemFunc(WcfCustomText abbrev, int locationId, int requesterId)
            {
                // The patched text replaces the abbreviation on the loaded status type, so the
                // updater saves it together with the rest of that record.
                wcfStatusType.AbbrevText = abbrev;
                var statusTypeUpdater = new StatusTypeServiceUpdater(wcfStatusType);
                SystemService.mMediator.ExecuteUpdater(statusTypeUpdater, requesterId);

                return new ApiCustomText(wcfStatusType.AbbrevText);
            }
           

            var result = ApiControllerHelper.PatchHelper
            (
                id,
                abbrevText,
                Request,
                Permissions.StatusTypesRead | Permissions.StatusTypesWrite,
                GetItemFunc,
                SendItemFunc
            );

            return result;
        }

        /// <summary>
        /// This is a method for returning documentation instructions for using the status type controller
        /// ("api/statustypeabbrevcustomtext")
        /// The description of each endpoint is included.
        /// </summary>
        public static string GetDocumentation()
        {
            return ApiCustomText.GetDocumentation();
        }
    }
}
