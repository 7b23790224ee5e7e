/*
 * Wraps one tool's list of status records as an API resource of type "toolstatuses" whose id is
 * the tool id. It has no attributes and exposes the records only through an "instances"
 * relationship. The base constructor builds the relationship objects from the static definition
 * lists, and this constructor then adjusts each generated instance's tool link.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Web;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    public class ApiToolStatus : AbstractApiModel<List<ToolControlSystem.Wcf.WcfToolStatus>>
    {
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition> {
        };
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition> {
            new DynamicPropertyDefinition{
                Name="instances",
                ValueGetter= (List<ToolControlSystem.Wcf.WcfToolStatus>  item) => item,
                TypeName=ApiToolStatusInstance.typeName,
                ClassType=ApiToolStatusInstance.typeName,
                Optional=false,
                Description="tool status instances associated with the tool"
            }
        };

        public const string typeName = "toolstatuses";
        public ApiToolStatus(List<ToolControlSystem.Wcf.WcfToolStatus> toolStatuses, int toolId) : base(toolStatuses, AttributeDefinitions, RelationshipDefinitions)
        {
            Type = typeName;
            Id = toolId.ToString();

            ((List<ExpandoObject>)Relationships?.instances?.data)?.ForEach((ExpandoObject ts) =>
            {
                dynamic relationships = ((dynamic)ts).relationships;
                dynamic tool = relationships.tool.data;
                // An instance whose tool id differs from toolId gets toolId written in. One that
                // already matches has its "issuedreturnableconsumable" relationship dropped
                // instead.
                if (tool.id != toolId)
                {
                    tool.id = toolId;
                }
                else
                {
                    // ExpandoObject implements this dictionary interface, which allows a member to
                    // be removed by name.
                    IDictionary<string, object> relationshipDictionary = (IDictionary<string, object>)relationships;
                    relationshipDictionary.Remove("issuedreturnableconsumable");
                }
            });
        }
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
            return FormatDocumentation("The ApiToolStatus class defines a list of tool status instances assigned to a tool instance.",
                AttributeDefinitions,
                RelationshipDefinitions);
        }
    }
}
