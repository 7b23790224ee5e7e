using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    ///<summary>
    ///The location types controller provides a localized list of all different types of locations in the system,
    ///such as organizational or optical toolbox.
    ///</summary>
    public class ApiLocationType : AbstractApiEnumModel<LocationTypes>
    {
        public const string typeName = "locationtypes";

        /// <summary>
        /// The base class supplies the attributes from localized custom text. Only the type name
        /// and the id are set here.
        /// </summary>
        public ApiLocationType(WcfCustomText item)
         : base(item)
        {
            Type = typeName;
            // The id comes from the custom text item rather than the enum value, so lookups must
            // use that same id.
            Id = item.Id.ToString();
        }

        public static string GetDocumentation()
        {
            return FormatDocumentation("The location types controller provides a localized list of all different types of locations in the system, such as organizational or optical toolbox.", AttributeDefinitions, RelationshipDefinitions);
        }
    }
}
