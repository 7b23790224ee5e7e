/*
 * Exposes a WcfDefaultTool as an API resource of type "defaulttools", built from two static
 * definition lists: attributes read straight from the tool's fields, and relationships that point
 * at other resource types. The constructor hands both lists to the AbstractApiModel base, the two
 * overrides return the same lists, and GetDocumentation passes them with a summary text to the
 * shared formatter. One edit to a list therefore changes both the model and its documentation.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using Newtonsoft.Json;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    public class ApiDefaultTool : AbstractApiModel<WcfDefaultTool>
    {

        /// <summary>
        /// Resource type string that the constructor assigns to Type; relationship entries in the
        /// models name their target type with strings of this kind, such as "mastertools".
        /// </summary>
        public const string typeName = "defaulttools";

        /// <summary>
        /// Attribute definitions that can be used in a select/filter/sort.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>()
        {
            new DynamicPropertyDefinition()
            {
                // ValueSetter is null for both attributes here, so their values come only from the
                // wrapped tool through ValueGetter.
                Name = "partnumber",
                ValueGetter = (item) => { return item.PartNumber; },
                ValueSetter = null,
                ClassType = "string",
                Optional = false,
                Description = "original part number of the tool"
            },
            new DynamicPropertyDefinition()
            {
                Name = "description",
                ValueGetter = (item) => { return item.Description; },
                ValueSetter = null,
                ClassType = "string",
                Optional = false,
                Description = "original description of the tool",
            },
        };

        /// <summary>
        /// Relationship definitions that can used in a select/filter.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition()
            {
                // TypeName gives the resource type that the getter's id belongs to; this entry
                // returns MasterIdDefault, and the issuebehavior entry below converts
                // IssueBehavior to int for its value.
                Name = "mastertool",
                ValueGetter = (item) => { return item.MasterIdDefault; },
                TypeName = "mastertools",
                ClassType = "mastertools",
                Optional = false,
                Description = "default master tool that is applied when a new tool instance with matching partnumber and issuebehavior is added to the system"
            },
            new DynamicPropertyDefinition()
            {
                Name = "issuebehavior",
                ValueGetter = (item) => { return (int)item.IssueBehavior; },
                TypeName = "issuebehaviors",
                ClassType = "issuebehaviors",
                Optional = false,
                Description = "original issue behavior associated with the tool"
            },
        };

        public ApiDefaultTool(WcfDefaultTool tool) : base(tool, AttributeDefinitions, RelationshipDefinitions)
        {
            Type = typeName;
            // The tool's Id rendered as a string, which together with Type identifies the
            // resource.
            Id = tool.Id.ToString();
        }

        /// <summary>
        /// Returns the same static list that was given to the base constructor, so both paths see
        /// identical definitions.
        /// </summary>
        protected override List<DynamicPropertyDefinition> GetAttributeDefinitions()
        {
            return AttributeDefinitions;
        }

        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions()
        {
            return RelationshipDefinitions;
        }

        /// <summary>
        /// Content returned by a gettoolcontrolapidoc call.
        /// </summary>
        public static string GetDocumentation()
        {
            const string docs = "The default tool holds important original tool information. " +
                "The combination of partnumber and issuebehavior is used to recognize when a tool of a " +
                "known type is added to the system so that common characteristics and behaviors can be applied.";

            // Formats the summary together with both definition lists, so the documentation covers
            // the same fields the model exposes.
            return AbstractApiModel<WcfDefaultTool>.FormatDocumentation(docs, AttributeDefinitions, RelationshipDefinitions);
        }

    }
}
