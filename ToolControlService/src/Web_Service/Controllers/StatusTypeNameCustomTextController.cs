/*
 * Patches the name custom text of a status type, looked up by the custom text's id. The loader
 * stores the owning status type in the captured wcfStatusType and returns its NameText for
 * PatchHelper to modify. The sender writes the result back as NameText and saves the full status
 * type through StatusTypeServiceUpdater. The sender depends on the loader having run first.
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
    public class StatusTypeNameCustomTextController : ApiController
    {
        

        [HttpPatch]
        public HttpResponseMessage Patch(int id, ModelWrapper<ApiCustomText> nameText)
        {
            // Placeholder until the loader assigns the stored status type that owns the name text.
            WcfStatusType wcfStatusType = new WcfStatusType();
            WcfCustomText GetItemFunc(DbConnection dbConnection, out int locationId)
            {
                wcfStatusType = new WcfStatusTypeGetter(dbConnection).GetByCustomTextNameId(id);
                // A custom text id not linked to any status type name throws an InvalidParameter
                // condition rather than yielding null.
                if (wcfStatusType == null)
                {
                    throw new ToolControlException(new ConditionInfo(
                            ConditionCodes.InvalidParameter,
                            ConditionLocations.WebSrvStatusTypeNameCustomText,
                            $"The custom text ID is not associated with a status type name"));
                }

                locationId = EventLog.ROOT_LOCATION_ID;
                return wcfStatusType.NameText;
            }

            object SendItemFunc(WcfCustomText name, int locationId, int requesterId)
            {
                // The edited name goes back onto the loaded status type before the whole record is
                // sent to the mediator.
                wcfStatusType.NameText = name;
                var statusTypeUpdater = new StatusTypeServiceUpdater(wcfStatusType);
                SystemService.mMediator.ExecuteUpdater(statusTypeUpdater, requesterId);

                return new ApiCustomText(wcfStatusType.NameText);
            }


            var result = ApiControllerHelper.PatchHelper
            (
                id,
                nameText,
                Request,
                Permissions.StatusTypesRead | Permissions.StatusTypesWrite,
                GetItemFunc,
                SendItemFunc
            );

            return result;
        }

        /// <summary>
        /// This is a method for returning documentation instructions for using the status type controller
        /// ("api/statustypenamecustomtext")
        /// The description of each endpoint is included.
        /// </summary>
        public static string GetDocumentation()
        {
            return ApiCustomText.GetDocumentation();
        }
    }
}
