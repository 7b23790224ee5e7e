/*
 * Wraps a WcfTemplateUpdate as an API model typed "locationtemplates", with the item's Id as its
 * text id. It exposes one attribute, name, and one relationship, instances, which reads the item's
 * Generics and labels them with ApiTemplateGeneric's type name. The constructor, the overrides and
 * GetDocumentation share these static definition lists, so editing one list changes both the
 * serialized shape and the documented shape.
 */
using System.Collections.Generic;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    ///<summary>
    ///The <c>ApiLocationTemplate</c> class defines a list of generic sub-locations that can be associated with multiple locations.
    ///For instance, a template could be created for a specific model of aircraft and associated with all aircraft of that model
    ///that are monitored by the system. 
    ///</summary>
    public class ApiLocationTemplate : AbstractApiModel<WcfTemplateUpdate>
    {
        public const string typeName = "locationtemplates";

        public ApiLocationTemplate(WcfTemplateUpdate item)
            : base(item, AttributeDefinitions, RelationshipDefinitions)
        {
            // Type and Id are set after the base constructor has received the item and both
            // definition lists.
            Type = typeName;
            Id = item.Id.ToString();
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
            return FormatDocumentation("The ApiLocationTemplate class defines a list of generic sub-locations that can be associated with multiple locations.  For instance, a template could be created for a specific model of aircraft and associated with all aircraft of that model that are monitored by the system.", AttributeDefinitions, RelationshipDefinitions);
        }

        [Newtonsoft.Json.JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>()
        {
            new DynamicPropertyDefinition() {
                Name = "name",
                ValueGetter = item => item.Name,
                ClassType = "string",
                Optional = false,
                Description = "customer-defined name"
            }
        };

        /// <summary>
        /// The relationship key is "instances", while its value is the Generics collection.
        /// TypeName and ClassType both use ApiTemplateGeneric.typeName, so a rename there carries
        /// through here.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>() {
            new DynamicPropertyDefinition() {
                Name = "instances",
                ValueGetter = item => item.Generics,
                TypeName = ApiTemplateGeneric.typeName,
                ClassType = ApiTemplateGeneric.typeName,
                Optional = false,
                Description = "locationgenerics that are included in this template"
            }
        };
    }
}
