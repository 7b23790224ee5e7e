/*
 * Exposes a template-to-generic-location junction record as an API model of type
 * "templategenerics". It gives the base class one boolean attribute with no setter and one
 * relationship to a generic location. The same static definition lists are passed to the base
 * constructor, returned by both overrides and formatted by GetDocumentation, so editing a list
 * changes serialization and documentation together.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Web;
using ToolControlSystem.Wcf;
using ToolControlSystem.Enums;

// Data Collection Update(s)
// Creation of all new classes

namespace ToolControlService.Web_Service.Models  
{
	public class ApiTemplateGeneric : AbstractApiModel<WcfTemplateGenericJunction>
	{
		public ApiTemplateGeneric(WcfTemplateGenericJunction item) : base(item, AttributeDefinitions, RelationshipDefinitions)
		{
			this.UpdateObject = item;
			this.Type = typeName;
			// Id is fixed at "-1" whatever the item holds, so every instance of this model reports
			// the same id.
			this.Id = "-1";
		}

		protected override List<DynamicPropertyDefinition> GetAttributeDefinitions()
		{
			return AttributeDefinitions;
		}
		protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions()
		{
			return RelationshipDefinitions;
		}

		public static readonly string typeName = "templategenerics";

		[JsonIgnore]
		public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>
		{
            new DynamicPropertyDefinition
			{
				Name = "workorderenabled",
				ValueGetter = item => item.WorkOrderEnabled,
				ValueSetter = null,
				ClassType = "boolean",
				Optional = false,
                Description = "TRUE if a work order should be entered when selecting this location"
            }
		};

        [JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>
		{
			new DynamicPropertyDefinition
			{
				Name = "locationgeneric",
				ValueGetter = item => item.GenericId,
				TypeName = "locationgenerics",
				ClassType = "locationgenerics",
				Optional = false,
                Description = "a generic location that is part of a template"
            }
		};

		public static string GetDocumentation()
		{
			return FormatDocumentation(
				"The ApiTemplateGeneric class defines a relationship between a location template and a generic location.",
				AttributeDefinitions,
				RelationshipDefinitions);
		}
	}
}
