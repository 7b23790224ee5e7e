namespace ToolControlService.Web_Service.Models
{
    using System;
    using System.Collections.Generic;

    using Newtonsoft.Json;

    using ToolControlSystem.Enums;
    using ToolControlSystem.Wcf;

    /// <summary>
    /// API Model Definitions for ToolControl custom text objects.
    /// </summary>
    public class ApiCustomText : AbstractApiModel<WcfCustomText>
    {
        /// <summary>The name of this type in URL's.</summary>
        public const string typeName = "customtext";

        /// <summary>
        /// Initializes a new instance of the <see cref="ApiCustomText"/> class.
        /// </summary>
        /// <param name="localizedString">
        /// The localized string.
        /// </param>
        public ApiCustomText(WcfCustomText localizedString)
            : base(localizedString, AttributeDefinitions, RelationshipDefinitions)
        {
            this.Type = typeName;
            // The id exposed to the API is the custom text's own Id as text.
            this.Id = localizedString.Id.ToString();
        }

        /// <summary>
        /// Gets the attribute definitions.
        /// </summary>
        /// <returns>
        /// The <see cref="List"/>.
        /// </returns>
        protected override List<DynamicPropertyDefinition> GetAttributeDefinitions()
        {
            return AttributeDefinitions;
        }

        /// <summary>
        /// Creates attribute definitions for WCF custom text.
        /// </summary>
        /// <param name="customTextGetter">
        /// The custom text getter.
        /// </param>
        /// <param name="includeLocalizedAttribute">
        /// set this to false to create empty attribute definitions for custom texts. The WCF custom text class has a 
        /// localized attribute, but some objects using this class have product field names for
        /// language attributes. In this case, including a localized attribute could cause confusion.
        /// </param>
        /// <typeparam name="T">
        /// The item type.
        /// </typeparam>
        /// <returns>
        /// The List of attribute definitions.
        /// </returns>
        public static List<AbstractApiModel<T>.DynamicPropertyDefinition> CreateAttributeDefinitions<T>(
            Func<T, WcfCustomText> customTextGetter, 
            bool includeLocalizedAttribute = true)
        {
            // One attribute per value of the Languages enum is produced first, so adding a
            // language to the enum adds an API attribute without further code here, provided
            // WcfCustomText has a property of the matching culture name.
            var definitions = GetLanguageAttributeDefinitions(customTextGetter);

            // Callers whose own records name language fields differently pass false, so the list
            // then holds only the per-language attributes.
            if (includeLocalizedAttribute)
            {
                definitions.Add(
                    new AbstractApiModel<T>.DynamicPropertyDefinition
                    {
                        Name = "localized", 
                        ValueGetter = item => customTextGetter(item).Localized, 
                        ValueSetter = x => customTextGetter(x.Item1).Localized = x.Item2, 
                        ClassType = "boolean", 
                        Optional = false, 
                        Description =
                           "TRUE if unique values have been created for the language attributes; FALSE if "
                         + "only a single value is applied to all language attributes."
                    });
            }

            return definitions;
        }

        /// <summary>
        /// Gets language attribute definitions.
        /// </summary>
        /// <param name="customTextGetter">
        /// The custom text getter.
        /// </param>
        /// <typeparam name="T">
        /// The item type
        /// </typeparam>
        /// <returns>
        /// The <see cref="List"/>.
        /// </returns>
        private static List<AbstractApiModel<T>.DynamicPropertyDefinition> GetLanguageAttributeDefinitions<T>(
            Func<T, WcfCustomText> customTextGetter)
        {
            var definitions = new List<AbstractApiModel<T>.DynamicPropertyDefinition>();

            // Enum.GetValues returns the values in numeric order, which fixes the order of the
            // language attributes.
            foreach (Languages language in Enum.GetValues(typeof(Languages)))
            {
                // The culture string serves both as the attribute name and as the WcfCustomText
                // property name looked up by reflection, so the two must match exactly.
                var cultureString = language.ToCultureString();

                definitions.Add(
                    new AbstractApiModel<T>.DynamicPropertyDefinition
                    {
                        Name = cultureString, 
                        ValueGetter = item => typeof(WcfCustomText).
                            GetProperty(cultureString)
                            .GetValue(customTextGetter(item)), 
                        ValueSetter = x => typeof(WcfCustomText).
                            GetProperty(cultureString)
                            .SetValue(customTextGetter(x.Item1), x.Item2),
                        ClassType = "string", 
                        Optional = false, 
                        Description = $"text translated for the {cultureString} language."
                    });
            }

            return definitions;
        }

        /// <summary>
        /// Gets the relationship definitions.
        /// </summary>
        /// <returns>
        /// The <see cref="List"/>.
        /// </returns>
        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions()
        {
            return RelationshipDefinitions;
        }

        /// <summary>
        /// creates relationship definitions for WCF custom text.
        /// </summary>
        /// <param name="customTextGetter">
        /// The custom text getter.
        /// </param>
        /// <typeparam name="T">
        /// The item type.
        /// </typeparam>
        /// <returns>
        /// The WCF custom text relationship definitions.
        /// </returns>
        public static List<AbstractApiModel<T>.DynamicPropertyDefinition> CreateRelationshipDefinitions<T>(
            Func<T, WcfCustomText> customTextGetter)
        {
            // Always an empty list; the generic parameter only keeps the type consistent with
            // records that embed custom text.
            var definitions = new List<AbstractApiModel<T>.DynamicPropertyDefinition>();

            // There are no relationship definitions for custom text

            return definitions;
        }

        /// <summary>
        /// Override for <see cref="AbstractApiModel"/>.
        /// </summary>
        protected override void CreateNewUpdateObject()
        {
            // A new custom text is created with default values; request fields are then applied
            // onto it.
            this.UpdateObject = new WcfCustomText();
        }

        /// <summary>
        /// Override for <see cref="AbstractApiModel"/>.
        /// </summary>
        protected override ConditionLocations AttributeErrorCondition =>
            ConditionLocations.CustomTextWebService_CustomText_Attribute;

        /// <summary>
        /// Override for <see cref="AbstractApiModel"/>.
        /// </summary>
        protected override ConditionLocations RelationshipErrorCondition =>
            ConditionLocations.CustomTextWebService_CustomText_Relationship;

        /// <summary>
        /// Attributes used for Json conversion handling
        /// </summary>
        [JsonConstructorAttribute]
        protected ApiCustomText()
        {
        }

        /// <summary>
        /// Defines custom text attributes.
        /// </summary>
        [JsonIgnoreAttribute]
        public static List<DynamicPropertyDefinition> AttributeDefinitions =
            CreateAttributeDefinitions<WcfCustomText>(item => item);

        /// <summary>
        /// Defines custom text relationships.
        /// </summary>
        [JsonIgnoreAttribute]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions =
            CreateRelationshipDefinitions<WcfCustomText>(item => item);

        /// <summary>
        /// Gets the custom documentation for this controller class.
        /// </summary>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        public static string GetDocumentation()
        {
            return FormatDocumentation(
                "The custom text controller provides access to user customized strings used by other controllers. "
                + "For example, the Status Types controller uses relationships to Custom Text for its user "
                + "customized name and abbreviated name values.",
                AttributeDefinitions,
                RelationshipDefinitions);
        }
    }
}
