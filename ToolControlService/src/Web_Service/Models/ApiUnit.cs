/*
 * Exposes units of measure as the "units" resource, with the resource id taken from the unit's Id.
 * The attribute list is the allowdecimals flag followed by the attributes that ApiCustomText
 * generates from the unit's CustomText. The relationship list comes entirely from ApiCustomText.
 */
using System.Collections.Generic;
using System.Linq;
using ToolControlService.Web_Service.Controllers;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    public class ApiUnit : AbstractApiModel<WcfUnit>
    {
        public const string typeName = "units";

        /// <summary>
        /// Both static lists are fully initialized before the first constructor call passes them to
        /// the base.
        /// </summary>
        public ApiUnit(WcfUnit unit) : base(unit, AttributeDefinitions, RelationshipDefinitions)
        {
            this.Type = typeName;
            this.Id = unit.Id.ToString();
        }

        /// <summary>
        /// Only the relationship lookup is overridden here.
        /// </summary>
        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions()
        {
            return RelationshipDefinitions;
        }

        public static string GetDocumentation()
        {
            return FormatDocumentation("The Units controller provides a translated/localized list of the types of units of measure defined in the Tool Control System.",
                AttributeDefinitions, RelationshipDefinitions);
        }

        /// <summary>
        /// Concat puts allowdecimals first and the custom-text attributes after it. ToList then
        /// materializes the sequence once, when the type is initialized.
        /// </summary>
        public static List<DynamicPropertyDefinition> AttributeDefinitions = (new List<DynamicPropertyDefinition>()
        {
            new DynamicPropertyDefinition()
                {
                    Name = "allowdecimals",
                    ValueGetter = item => item.AllowDecimals,
                    ClassType = "boolean",
                    Optional = false,
                    Description = "TRUE if decimal values are allowed in the quantity fields of tool instances associated with this Unit type"
                }
        }).Concat(ApiCustomText.CreateAttributeDefinitions<WcfUnit>(item =>
            item.CustomText, true)).ToList();

        /// <summary>
        /// These relationships are generated from the same CustomText selector that the attributes
        /// use.
        /// </summary>
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = ApiCustomText.
            CreateRelationshipDefinitions<WcfUnit>(item => item.CustomText).ToList();
    }
}
