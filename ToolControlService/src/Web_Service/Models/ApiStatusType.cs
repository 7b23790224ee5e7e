/*
 * Exposes a tool status type as an API model, describing each readable or writable field as a
 * DynamicPropertyDefinition with a getter, an optional setter, a type label and a description. Two
 * static lists, AttributeDefinitions and RelationshipDefinitions, are built once and handed to the
 * base class by the WcfStatusType constructor and by the two overrides. Boolean flags packed into
 * SupportedDevices and Behavior are spread out into separate named boolean attributes, and their
 * setters write them back. The same lists also feed GetDocumentation, so any definition added here
 * shows up in both the model and its documentation.
 */
using System.Collections.Generic;
using System.Linq;

namespace ToolControlService.Web_Service.Models
{
    public class ApiStatusType : AbstractApiModel<ToolControlSystem.Wcf.WcfStatusType>
    {
        /// <summary>
        /// Assigned to Type in the constructor, so every object built from a WcfStatusType carries
        /// this type name.
        /// </summary>
        public const string typeName = "statustypes";

        #region constructors
        /// <summary>
        /// The Id is the status type's Id converted to a string, and the shared static definition
        /// lists are passed to the base.
        /// </summary>
        public ApiStatusType(ToolControlSystem.Wcf.WcfStatusType statusType) : base(statusType, AttributeDefinitions, RelationshipDefinitions)
        {
            Type = typeName;
            Id = statusType.Id.ToString();
        }

        // JSON constructor will be called when building objects from the POST payload
        [Newtonsoft.Json.JsonConstructor]
        protected ApiStatusType() : base()
        {
        }
        #endregion

        /// <summary>
        /// Returns the shared static list, not a copy, so every instance sees the same definitions.
        /// </summary>
        protected override List<DynamicPropertyDefinition> GetAttributeDefinitions()
        {
            return AttributeDefinitions;
        }

        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions()
        {
            return RelationshipDefinitions;
        }

        private const string mSupportedDeviceAttributeNameSuffix = "supported";
        /// <summary>
        /// Builds one required boolean attribute for each flag that IterateAllFlags reports. The
        /// name is the flag's name in lower case with the suffix added, so a flag named Foo becomes
        /// "foosupported".
        /// </summary>
        private static List<DynamicPropertyDefinition> GetSupportedDeviceAttributes()
        {
            List<DynamicPropertyDefinition> attribs = new List<DynamicPropertyDefinition>();
            // The delegate captures device, so each definition's getter and setter test and change
            // only its own bit.
            ToolControlSystem.Enums.StatusTypeSupportedDevicesHelper.IterateAllFlags(delegate (ToolControlSystem.Enums.StatusTypeSupportedDevices device)
            {
                attribs.Add(new DynamicPropertyDefinition
                {
                    Name = device.ToString().ToLower() + mSupportedDeviceAttributeNameSuffix,
                    ValueGetter = delegate (ToolControlSystem.Wcf.WcfStatusType item) { return item.SupportedDevices.HasFlag(device); },
                    ValueSetter = delegate ((ToolControlSystem.Wcf.WcfStatusType item, dynamic value) x)
                    {
                        // A direct cast, so the value has to arrive as a boolean; the Behavior
                        // setters below instead parse the value's text.
                        if ((bool)x.value)
                        {
                            x.item.SupportedDevices |= device;
                        }
                        else
                        {
                            // Clears only this device's bit and leaves the other supported devices
                            // as they were.
                            x.item.SupportedDevices &= ~device;
                        }
                    },
                    ClassType = "boolean",
                    Optional = false,
                    Description = "TRUE if this type of tool is supported by this Status Type",
                });
            });

            return attribs;
        }

        /// <summary>
        /// Gives UpdateObject a fresh, empty WcfStatusType.
        /// </summary>
        protected override void CreateNewUpdateObject() 
        {
            UpdateObject = new ToolControlSystem.Wcf.WcfStatusType();
        }

        protected override ToolControlSystem.Enums.ConditionLocations AttributeErrorCondition
        {
            get
            {
                return ToolControlSystem.Enums.ConditionLocations.F_ApiStatusType_Attribute;
            }
        }

        protected override ToolControlSystem.Enums.ConditionLocations RelationshipErrorCondition
        {
            get
            {
                return ToolControlSystem.Enums.ConditionLocations.F_ApiStatusType_Relationship;
            }
        }

        /// <summary>
        /// Each entry's Name is the attribute key, and ClassType is the type label shown in the
        /// documentation. The device attributes are appended after the fixed ones. The static
        /// method can run during static initialization because it uses only a constant.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition
            {
                // Read-only because ValueSetter is null; the value is the inverse of Protected.
                Name = "usercustomizable",
                ValueGetter = item => !item.Protected,
                ValueSetter = null,
                ClassType = "boolean",
                Optional = false,
                Description = "TRUE if this status type can be edited; FALSE if this status type is reserved for special system functions and certain values are not editable",
            },
            new DynamicPropertyDefinition
            {
                Name = "background",
                ValueGetter = item => item.Background,
                ValueSetter = x => x.item.Background = (string)x.value,
                ClassType = "string",
                Optional = false,
                Description = "background color used on buttons and active conditions for this status type",
            },
            new DynamicPropertyDefinition
            {
                Name = "generatewarning",
                ValueGetter = item => ToolControlSystem.Enums.StatusTypeBehaviorsHelper.GetGenerateWarning(item.Behavior),
                ValueSetter = x =>
                {
                    // Accepts any value whose text parses as a boolean, such as true or "True".
                    // Other text makes bool.Parse throw.
                    if (bool.Parse(x.value.ToString()))
                    {
                        if (!ToolControlSystem.Enums.StatusTypeBehaviorsHelper.GetGenerateWarning(x.item.Behavior))
                        {
                            // Replaces the whole Behavior value rather than adding a bit. Nothing
                            // is written when the flag is already set.
                            x.item.Behavior = ToolControlSystem.Enums.StatusTypeBehaviors.GenerateWarning;
                        }
                    }
                    else
                    {
                        if (ToolControlSystem.Enums.StatusTypeBehaviorsHelper.GetGenerateWarning(x.item.Behavior))
                        {
                            // Clearing the warning resets Behavior to None.
                            x.item.Behavior = ToolControlSystem.Enums.StatusTypeBehaviors.None;
                        }
                    }
                },
                ClassType = "boolean",
                Optional = false,
                Description = "an audio warning will be played when a tool instance with an active status of this type is issued",
            },
            new DynamicPropertyDefinition
            {
                Name = "generatealert",
                ValueGetter = item => ToolControlSystem.Enums.StatusTypeBehaviorsHelper.GetGenerateAlert(item.Behavior),
                ValueSetter = x =>
                {
                    // Setting true assigns GenerateAlert as the whole Behavior value, in the same
                    // way as the warning setter.
                    if (bool.Parse(x.value.ToString()))
                    {
                        if (!ToolControlSystem.Enums.StatusTypeBehaviorsHelper.GetGenerateAlert(x.item.Behavior))
                        {
                            x.item.Behavior = ToolControlSystem.Enums.StatusTypeBehaviors.GenerateAlert;
                        }
                    }
                    else
                    {
                        if (ToolControlSystem.Enums.StatusTypeBehaviorsHelper.GetGenerateAlert(x.item.Behavior))
                        {
                            // Clearing the alert leaves Behavior at GenerateWarning, not None. As
                            // a result, generatealert false with a prior alert reads back
                            // afterwards with whatever GetGenerateWarning reports for
                            // GenerateWarning.
                            x.item.Behavior = ToolControlSystem.Enums.StatusTypeBehaviors.GenerateWarning;
                        }
                    }
                },
                ClassType = "boolean",
                Optional = false,
                Description = "an audio warning, display alerts, user-notifications, etc. will be generated if TRUE",
            },
            new DynamicPropertyDefinition
            {
                Name = "managedoutofbox",
                ValueGetter = item => ToolControlSystem.Enums.StatusTypeBehaviorsHelper.GetHideToolStatus(item.Behavior),
                ValueSetter = x =>
                {
                    // Maps to the HideToolStatus behavior. Setting it true replaces Behavior with
                    // HideToolStatus, and setting it false resets Behavior to None, so any warning
                    // or alert is lost either way.
                    if (bool.Parse(x.value.ToString()))
                    {
                        if (!ToolControlSystem.Enums.StatusTypeBehaviorsHelper.GetHideToolStatus(x.item.Behavior))
                        {
                            x.item.Behavior = ToolControlSystem.Enums.StatusTypeBehaviors.HideToolStatus;
                        }
                    }
                    else
                    {
                        if (ToolControlSystem.Enums.StatusTypeBehaviorsHelper.GetHideToolStatus(x.item.Behavior))
                        {
                            x.item.Behavior = ToolControlSystem.Enums.StatusTypeBehaviors.None;
                        }
                    }
                },
                ClassType = "boolean",
                Optional = false,
                Description = "issued and alert statuses are suppressed and instead reported as managed out of box if TRUE",
            },
        }.Concat(GetSupportedDeviceAttributes()).ToList();

        /// <summary>
        /// Both relationships return the Id of the linked custom text and have no setter. TypeName
        /// names the related model type.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition
            {
                // Reads NameText.Id directly, so a status type whose NameText is null makes this
                // getter throw.
                Name = "name",
                ValueGetter = item => item.NameText.Id,
                TypeName = "customtext",
                ClassType = "customtext",
                Optional = false,
                Description = "localized/translated name",
            },
            new DynamicPropertyDefinition
            {
                Name = "abbrev",
                ValueGetter = item => item.AbbrevText.Id,
                TypeName = "customtext",
                ClassType = "customtext",
                Optional = false,
                Description = "localized/translated abbreviated name",
            },
        };

        /// <summary>
        /// Passes the class summary and both definition lists to FormatDocumentation, so the
        /// documentation lists the same attributes, including the generated device ones.
        /// </summary>
        public static string GetDocumentation()
        {
            return FormatDocumentation("The ApiStatusType class defines the characteristics of status conditions that can be applied to tool instances.", AttributeDefinitions, RelationshipDefinitions);
        }
    }
}
