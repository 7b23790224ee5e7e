/*
 * Wraps a MasterToolWithRelationshipInfo as an API model typed "mastertools", with its id taken
 * from the inner MasterTool. Six attributes read scalar fields of MasterTool, such as part number,
 * tag and default tolerance. Seven relationships cover two groups. Some point to issue behaviour,
 * unit and verification values held on MasterTool. The rest point to the wrapper's own collections
 * of master maintenances, kit parents and kit template. The constructor, the overrides and
 * GetDocumentation share these static lists, so the serialized and documented shapes stay the
 * same.
 */
using System.Collections.Generic;
using ToolControlDatabase.DataObjects;

namespace ToolControlService.Web_Service.Models
{
    ///<summary>
    ///The <c>ApiMasterTool</c> class defines common information and behaviors (such as part number,
    ///description, maintenances, etc...) for all associated tool instances.
    ///</summary>
    public class ApiMasterTool : AbstractApiModel<MasterToolWithRelationshipInfo>
    {
        public const string typeName = "mastertools";

        /// <summary>
        /// The base constructor receives the wrapper together with both static lists before Type
        /// and Id are assigned.
        /// </summary>
        public ApiMasterTool(MasterToolWithRelationshipInfo mtwr)
            : base(mtwr, AttributeDefinitions, RelationshipDefinitions)
        {
            Type = typeName;
            // As in ApiMasterMaintenance, the id comes from the inner object, so the wrapper must
            // carry a non-null MasterTool or this line throws.
            Id = mtwr.MasterTool.Id.ToString();
        }

        protected override List<DynamicPropertyDefinition> GetAttributeDefinitions()
        {
            return AttributeDefinitions;
        }

        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions()
        {
            return RelationshipDefinitions;
        }

        /// <summary>
        /// Hands FormatDocumentation the same lists used for instances, so adding an entry to
        /// either list also documents it.
        /// </summary>
        public static string GetDocumentation()
        {
            return FormatDocumentation("The ApiMasterTool class defines common information and behaviors (such as part number, description, maintenances, etc...) for all associated tool instances.", AttributeDefinitions, RelationshipDefinitions);
        }

        /// <summary>
        /// All getters read item.MasterTool. Only deactivated, partnumber and description are
        /// marked non-optional, and imageupdated is documented as meaningful only when an image is
        /// associated.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>()
        {
            new DynamicPropertyDefinition() {
                // Each entry pairs a lowercase wire name with a getter and a ClassType string
                // ("boolean", "string", "datetime" or "int" in this list). It also carries an
                // Optional flag and a Description.
                Name = "deactivated",
                ValueGetter = item => item.MasterTool.Deactivated,
                ClassType = "boolean",
                Optional = false,
                Description = "when set to TRUE all associations have been/will be removed and the Master Tool will not be available for use; it is kept for historical records."
            },
            new DynamicPropertyDefinition() {
                Name = "partnumber",
                ValueGetter = item => item.MasterTool.PartNumber,
                ClassType = "string",
                Optional = false,
                Description = "customer-defined part number applied to all associated tool instances"
            },
            new DynamicPropertyDefinition() {
                Name = "description",
                ValueGetter = item => item.MasterTool.Description,
                ClassType = "string",
                Optional = false,
                Description = "customer-defined description applied to all associated tool instances"
            },
            new DynamicPropertyDefinition() {
                Name = "imageupdated",
                ValueGetter = item => item.MasterTool.ImageUpdated,
                ClassType = "datetime",
                Optional = true,
                Description = "date and time that the associated image was updated; not used if no image is associated"
            },
            new DynamicPropertyDefinition() {
                Name = "defaulttolerance",
                ValueGetter = item => item.MasterTool.DefaultTolerance,
                ClassType = "int",
                Optional = true,
                Description = "default tool detection tolerance for associated tool instances; can be overridden by the tool instance; only applicalbe for tool instances contained in optical toolboxes"
            },
            new DynamicPropertyDefinition() {
                Name = "tag",
                ValueGetter = item => item.MasterTool.Tag,
                ClassType = "string",
                Optional = true,
                Description = "barcode, RFID tag, etc. that uniquely identifies this master tool"
            }
        };

        /// <summary>
        /// The first four relationships read values straight off MasterTool. Issuebehavior casts
        /// the enum to int, so the related id is the enum's numeric value, not its name; a
        /// behaviour whose value is 2 yields 2. Their TypeName strings are literals such as "units"
        /// and "verification", not typeName constants.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions =
            new List<DynamicPropertyDefinition>() {
                new DynamicPropertyDefinition() {
                    // Returnverify and issueverify share the "verification" type and set
                    // IncludeSupported to true, while parents and children set it to false; the
                    // other entries leave it unset. The last three entries read the wrapper
                    // instead of MasterTool: maintenances comes from MasterMaintenances, parents
                    // from KitParents and children from KitTemplate. The last two are both typed
                    // "mastertoolparentchild".
                    Name = "issuebehavior",
                    ValueGetter = item => (int) item.MasterTool.IssueBehavior,
                    TypeName = "issuebehaviors",
                    ClassType = "issuebehaviors",
                    Optional = false,
                    Description = "type of tool applied to all associated tool instances"
                },
                new DynamicPropertyDefinition() {
                    Name = "issueunit",
                    ValueGetter = item => item.MasterTool.IssueUnit,
                    TypeName = "units",
                    ClassType = "units",
                    Optional = true,
                    Description = "units of quantity applied to all associated tool instances"
                },
                new DynamicPropertyDefinition() {
                    Name = "returnverify",
                    ValueGetter = item => item.MasterTool.ReturnVerify,
                    TypeName = "verification",
                    IncludeSupported = true,
                    ClassType = "verification",
                    Optional = true,
                    Description = "type of verification required when an associated tool instance is returned"
                },
                new DynamicPropertyDefinition() {
                    Name = "issueverify",
                    ValueGetter = item => item.MasterTool.IssueVerify,
                    TypeName = "verification",
                    IncludeSupported = true,
                    ClassType = "verification",
                    Optional = true,
                    Description = "type of verification required when an associated tool instance is issued"
                },
                new DynamicPropertyDefinition() {
                    Name = "maintenances",
                    ValueGetter = item => item.MasterMaintenances,
                    TypeName = ApiMasterMaintenance.typeName,
                    ClassType = ApiMasterMaintenance.typeName,
                    Optional = true,
                    Description = "list of master maintenances applied to all associated tool instances"
                },
                new DynamicPropertyDefinition() {
                    Name = "parents",
                    ValueGetter = item => item.KitParents,
                    TypeName = "mastertoolparentchild",
                    IncludeSupported = false,
                    ClassType = "mastertoolparentchild",
                    Optional = true,
                    Description = "list of all kit templates that contain this Master Tool"
                },
                new DynamicPropertyDefinition() {
                    Name = "children",
                    ValueGetter = item => item.KitTemplate,
                    TypeName = "mastertoolparentchild",
                    IncludeSupported = false,
                    ClassType = "mastertoolparentchild",
                    Optional = true,
                    Description = "list of all Master Tools contained in the kit template of this Master Tool"
                }
            };
    }
}
