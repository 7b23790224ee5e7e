using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
	/// <summary>
	/// ApiLanguage provides the API model that represents languages for localization
	/// </summary>
	public class ApiLanguage : AbstractApiEnumModel<Languages>
	{
        /// <summary>
		/// Public constant type name used for other classes
		/// </summary>
        public const string typeName = "languages";

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="item">Language item to wrap</param>
        public ApiLanguage(WcfCustomText item) : base(item)
        {
			//set parameters
            Type = typeName;
			// The id comes from the WCF item, not from the Languages enum this model is typed on,
			// so the two must stay in step for lookups by id.
			Id = item.Id.ToString();
        }

        /// <summary>
        /// Gets documentation about this model's attributes and relationships
        /// </summary>
        /// <returns>Model documentation</returns>
        public static string GetDocumentation()
        {
            // AttributeDefinitions and RelationshipDefinitions here are the inherited members,
            // because this class declares none of its own.
            return FormatDocumentation("The languages controller provides a localized list of languages supported by the system.",
                AttributeDefinitions, RelationshipDefinitions);
        }
	}
}
