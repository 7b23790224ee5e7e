/*
 * Presents a WcfVerification as the "verification" resource. It has five attributes (name,
 * description, the dual-user flag, and the image and sound update times) and one required
 * relationship to the verification's custom text. No attribute has a ValueSetter, and the
 * relationship defines none. The class does not override CreateNewUpdateObject. The resource id is
 * the verification's Id.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    public class ApiVerification : AbstractApiModel<WcfVerification>
    {
        public const string typeName = "verification";
        /// <summary>
        /// The same static definition lists go to the base class and to GetDocumentation.
        /// </summary>
        public ApiVerification(WcfVerification item) : base(item, AttributeDefinitions, RelationshipDefinitions)
        {
            this.Type = typeName;
            this.Id = item.Id.ToString();
        }

        #region definitions
        /// <summary>
        /// Each ValueSetter is explicitly null. The two timestamp attributes are the only optional
        /// ones.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>()
        {
            new DynamicPropertyDefinition()
            {
                // Name and description are required strings, and dualuserverify is a required
                // boolean.
                Name = "name",
                ValueGetter = item => item.Name,
                ValueSetter = null,
                ClassType = "string",
                Optional = false,
                Description = "customer-defined display name"
            },
            new DynamicPropertyDefinition()
            {
                Name = "description",
                ValueGetter = item => item.Description,
                ValueSetter = null,
                ClassType = "string",
                Optional = false,
                Description = "customer-defined description"
            },
            new DynamicPropertyDefinition()
            {
                Name = "dualuserverify",
                ValueGetter = item => item.DualUserVerify,
                ValueSetter = null,
                ClassType = "boolean",
                Optional = false,
                Description = "TRUE if two users must be present and identified to perform the verification"
            },
            new DynamicPropertyDefinition()
            {
                Name = "imageupdated",
                ValueGetter = item => item.ImageUpdated,
                ValueSetter = null,
                ClassType = "datetime",
                Optional = true,
                Description = "last date and time that the verification image was updated if an associated image exists"
            },
            new DynamicPropertyDefinition()
            {
                Name = "soundupdated",
                ValueGetter = item => item.SoundUpdated,
                ValueSetter = null,
                ClassType = "datetime",
                Optional = true,
                Description = "last date and time that the verification sound was updated if an associated sound exists"
            },
        };
        /// <summary>
        /// The verification links to exactly one custom text entry.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>()
        {
            new DynamicPropertyDefinition()
            {
                // The relationship exposes only CustomText.Id, not the text itself.
                Name = "customtext",
                ValueGetter = item => item.CustomText.Id,
                TypeName = "customtext",
                ClassType = "customtext",
                Optional = false,
                Description = "localized, customer-defined instructions for the verification process"
            }
        };
        #endregion
        /// <summary>
        /// These overrides hand the base class the same lists that the constructor receives.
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
        /// The documentation shares the field definitions with serialization, so the two stay
        /// aligned.
        /// </summary>
        public static string GetDocumentation()
        {
            return FormatDocumentation(
                "Verifications define the process(es) required to inspect a tool before it is issued or returned.",
                AttributeDefinitions, RelationshipDefinitions);
        }
    }
}
