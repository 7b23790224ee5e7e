using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    ///<summary> 
    ///The permissions controller provides a localized/translated list of all available permissions in the system.
    ///Each Permission controls a specific activity that, when granted using a profile, an Employee can perform.
    ///</summary>
    public class ApiPermission : AbstractApiEnumModel<Permissions>
    {
        /// <summary>
        /// The base class takes Permissions as its enum type argument, and the permission list is
        /// built from custom text whose ids come from item.Id.
        /// </summary>
        public const string typeName = "permissions";

        /// <summary>
        /// Only the type name and the id are set here. The remaining attributes come from the base
        /// constructor.
        /// </summary>
        public ApiPermission(WcfCustomText item)
            : base(item)
        {
            Type = typeName;
            Id = item.Id.ToString();
        }

        public static string GetDocumentation()
        {
            return FormatDocumentation("The permissions controller provides a localized/translated list of all available permissions in the system.  Each Permission controls a specific activity that, when granted using a profile, an Employee can perform.", AttributeDefinitions, RelationshipDefinitions);
        }
    }
}
