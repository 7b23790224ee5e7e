using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    ///<summary>
    ///The log actions controller provides a localized list of all different types of log events that can occur in the system,
    ///such as tool issued, device online, or employee updated.
    ///</summary>
    public class ApiLogAction : AbstractApiEnumModel<LogActions>
    {
        /// <summary>
        /// Clients use this value as the resource type name, so it must stay stable across
        /// releases.
        /// </summary>
        public const string typeName = "logactions";

        /// <summary>
        /// As with the other enum models, the id is taken from the localized text item.
        /// </summary>
        public ApiLogAction(WcfCustomText item)
            : base(item)
        {
            Type = typeName;
            Id = item.Id.ToString();
        }

        public static string GetDocumentation()
        {
            return FormatDocumentation("The log actions controller provides a localized list of all different types of log events that can occur in the system, such as tool issued, device online, or employee updated.", AttributeDefinitions, RelationshipDefinitions);
        }
    }
}
