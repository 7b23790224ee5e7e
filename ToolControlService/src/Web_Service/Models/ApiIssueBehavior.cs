/*
 * Presents a WcfCustomText as an "issuebehaviors" resource through the enum model base, taking its
 * id from the item. Its documentation uses the attribute and relationship lists inherited from
 * that base.
 */
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    public class ApiIssueBehavior : AbstractApiEnumModel<IssueBehavior>
    {
        public const string typeName = "issuebehaviors";

        public ApiIssueBehavior(WcfCustomText item) : base(item)
        {
            this.Type = typeName;
            this.Id = item.Id.ToString();
        }

        /// <summary>
        /// Declared new because a static method cannot be overridden; callers reach this version
        /// only through ApiIssueBehavior.
        /// </summary>
        public new static string GetDocumentation()
        {
            return FormatDocumentation(
                "The issue behavior controller provides a localized list of all different types of tools in the system such as durable or consumable.",
                AttributeDefinitions,
                RelationshipDefinitions
                );
        }
    }
}
