/*
 * Presents all issued records for one tool as a single "issuedtools" resource whose id is the tool
 * id, not any record's id. It has no attributes. Its only relationship, "instances", exposes the
 * whole list as ApiIssuedToolInstance entries. The definitions give no setter, so this model only
 * reads data.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    public class ApiIssuedTool : AbstractApiModel<List<WcfIssuedTool>>
    {
        /// <summary>
        /// Kept empty but still passed to the base and to the documentation, so callers receive an
        /// empty list rather than null.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>
        {
        };

        [JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition
            {
                // The getter returns the whole list unchanged, so every issued record becomes one
                // related instance.
                Name = "instances",
                ValueGetter = item => item,
                TypeName = ApiIssuedToolInstance.typeName,
                ClassType = ApiIssuedToolInstance.typeName,
                Optional = false,
                Description = "issued tool instance associated with the tool"
            }
        };

        public const string typeName = "issuedtools";

        public ApiIssuedTool(List<WcfIssuedTool> issuedTools, int toolId) : base(issuedTools, AttributeDefinitions, RelationshipDefinitions)
        {
            this.Type = typeName;
            // The id comes from the toolId argument, because the list may be empty and then has no
            // record to take an id from.
            Id = toolId.ToString();
        }

        [JsonConstructor]
        ApiIssuedTool() { /* required for JSON deserializer */ }

        protected override List<DynamicPropertyDefinition> GetAttributeDefinitions()
        {
            return AttributeDefinitions;
        }

        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions()
        {
            return RelationshipDefinitions;
        }

        public static string GetDocumentation()
        {
            return FormatDocumentation(
                "The ApiIssuedTool class defines a list of instances of the information for a tool that is currently issued in the tool control system.",
                AttributeDefinitions,
                RelationshipDefinitions
                );
        }
    }
}
