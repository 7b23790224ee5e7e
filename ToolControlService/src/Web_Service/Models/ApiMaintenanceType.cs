using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    ///<summary>
    ///The maintenance types controller provides access to the available user-defined tool maintenance types.
    ///</summary>
    public class ApiMaintenanceType : ApiCustomText
    {
        public const string typeName = "maintenancetypes";

        /// <summary>
        /// The attributes come from the maintenance type's custom text, but the id is the
        /// maintenance type's own id. Master maintenance links rely on that id.
        /// </summary>
        public ApiMaintenanceType(WcfMaintenanceType mt) : base(mt.CustomText)
        {
            Type = typeName;
            Id = mt.Id.ToString();
        }

        /// <summary>
        /// The new keyword hides ApiCustomText.GetDocumentation so that this type documents itself
        /// under its own description.
        /// </summary>
        public static new string GetDocumentation()
        {
            return FormatDocumentation("The maintenance types controller provides access to the available user-defined tool maintenance types.", AttributeDefinitions, RelationshipDefinitions);
        }
    }
}
