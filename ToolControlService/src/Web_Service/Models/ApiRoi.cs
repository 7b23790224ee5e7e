/*
 * Wraps a WcfRoi as an API model of type "roi", exposing the rectangle's upper-left X and Y and
 * its width and height as int attributes. The static attribute list and an empty relationship list
 * are passed to the base constructor and returned by the two overrides. Documentation text is
 * built from the same lists.
 */
using System.Collections.Generic;

namespace ToolControlService.Web_Service.Models {

    public class ApiRoi
        : AbstractApiModel<ToolControlSystem.Wcf.WcfRoi> {

        public const string typeName = "roi";

        public ApiRoi(ToolControlSystem.Wcf.WcfRoi item) :
            base(item, AttributeDefinitions, RelationshipDefinitions) {
            Type = typeName;
            // The API id is the decimal text of the ROI's ID; for example, 12 becomes "12".
            Id = item.ID.ToString();
        }

        protected override List<DynamicPropertyDefinition> GetAttributeDefinitions() {
            return AttributeDefinitions;
        }

        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions() {
            return RelationshipDefinitions;
        }

        /// <summary>
        /// Combines the ROI description with both definition lists via FormatDocumentation, so
        /// adding a definition also adds it to the documentation.
        /// </summary>
        public static string GetDocumentation() {
            return FormatDocumentation("ROIs (region of interest) define a rectangular area in an optical toolbox drawer that contains a pocket.",
                AttributeDefinitions,
                RelationshipDefinitions);
        }

        /// <summary>
        /// Every attribute here has a null ValueSetter, so the values can be read from the ROI but
        /// no definition writes one back.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>() {
            new DynamicPropertyDefinition() {
                Name = "x",
                ValueGetter = item => item.X,
                ValueSetter = null, // Read Only
                ClassType = "int",
                Optional = false,
                Description = "upper left X coordinate"
            },
            new DynamicPropertyDefinition() {
                Name = "y",
                ValueGetter = item => item.Y,
                ValueSetter = null, // Read Only
                ClassType = "int",
                Optional = false,
                Description = "upper left Y coordinate"
            },
            new DynamicPropertyDefinition() {
                Name = "width",
                ValueGetter = item => item.Width,
                ValueSetter = null, // Read Only
                ClassType = "int",
                Optional = false,
                Description = "width (x-axis) of the ROI"
            },
            new DynamicPropertyDefinition() {
                Name = "height",
                ValueGetter = item => item.Height,
                ValueSetter = null, // Read Only
                ClassType = "int",
                Optional = false,
                Description = "height (y-axis) of the ROI"
            }
        };

        /// <summary>
        /// Kept as an empty list rather than null, so the ROI links to no other resource through
        /// this model.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>();
    }
}
