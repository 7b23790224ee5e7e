/*
 * Gives custom-text API models a single set of attribute and relationship definitions for
 * WcfCustomText, built once by ApiCustomText. The definitions are handed to the base constructor
 * and also returned by the overrides.
 */
using System.Collections.Generic;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    public abstract class AbstractApiEnumModel<T> : AbstractApiModel<WcfCustomText>
    {
        public AbstractApiEnumModel(WcfCustomText item) : base(item, AttributeDefinitions, RelationshipDefinitions) { }

        /// <summary>
        /// The static fields belong to each constructed generic type, so every distinct T gets its
        /// own lists. The fields are set before any constructor runs, so the base call receives
        /// them already populated.
        /// </summary>
        public static List<DynamicPropertyDefinition> AttributeDefinitions = ApiCustomText.CreateAttributeDefinitions<WcfCustomText>(item => item, false);

        public static List<DynamicPropertyDefinition> RelationshipDefinitions = ApiCustomText.CreateRelationshipDefinitions<WcfCustomText>(item => item);

        protected override List<DynamicPropertyDefinition> GetAttributeDefinitions()
        {
            return AttributeDefinitions;
        }

        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions()
        {
            return RelationshipDefinitions;
        }
    }


}
