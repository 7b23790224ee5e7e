/*
 * Exposes a WcfDevice as an API resource of type "devices", with four attributes read from the
 * device (serial number, software version, last connect time, detection tolerance) and two
 * relationships, to a location and to a tool. The constructor passes both static definition lists
 * to the AbstractApiModel base and then sets Type and Id. The overrides return those same lists,
 * and GetDocumentation hands them with a summary to the shared formatter, so the model and its
 * documentation come from one source.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    public class ApiDevice : AbstractApiModel<WcfDevice>
    {

        /// <summary>
        /// Value the constructor assigns to Type.
        /// </summary>
        public const string typeName = "devices";

        /// <summary>
        /// Describes the attributes that can be defined or read for a device.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>()
        {
            new DynamicPropertyDefinition()
            {
                // Every attribute here has a null ValueSetter, so values are read from the wrapped
                // device only; ClassType is a type label string such as "string", "datetime" or
                // "int", not a CLR type.
                Name = "serialnumber",
                ValueGetter = (item) => { return item.SerialNumber; },
                ValueSetter = null,
                ClassType = "string",
                Optional = false,
                Description = "manufacturing serial number"
            },
            new DynamicPropertyDefinition()
            {
                Name = "softwareversion",
                ValueGetter = (item) => { return item.SoftwareVersion; },
                ValueSetter = null,
                ClassType = "string",
                Optional = false,
                Description = "version of Tool Control Software installed on the device at the last connection attempt",
            },
            new DynamicPropertyDefinition()
            {
                Name = "lastconnect",
                ValueGetter = (item) => { return item.LastConnect; },
                ValueSetter = null,
                ClassType = "datetime",
                Optional = false,
                Description = "when device’s related tool instance has a status of Device Offline this attribute is the date and time of the last communication with the device; if the device offline tool status is not active, this attribute is the date and time that the currently active device connection started.",
            },
            new DynamicPropertyDefinition()
            {
                Name = "detectiontolerance",
                ValueGetter = (item) => { return item.DetectionTolerance; },
                ValueSetter = null,
                ClassType = "int",
                Optional = false,
                Description = "optical toolbox tool detection tolerance; it can be overridden for a specific master tool type or tool instance; only valid for optical toolbox devices"
            },
        };

        /// <summary>
        /// Kept out of JSON serialization like the attribute list. Each entry's TypeName names the
        /// resource type of the id its getter returns, for example InventoryLocationId under
        /// "locations".
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition()
            {
                Name = "inventorylocation",
                ValueGetter = (item) => { return item.InventoryLocationId; },
                TypeName = "locations",
                ClassType = "locations",
                Optional = false,
                Description = "location that determines the device’s placement in the location tree"
            },
            new DynamicPropertyDefinition()
            {
                Name = "tool",
                ValueGetter = (item) => { return item.ToolId; },
                TypeName = "tools",
                ClassType = "tools",
                Optional = false,
                Description = "tool that is used to apply device statuses, define maintenance behaviors, etc."
                 
            }
        };

        public ApiDevice(WcfDevice device) : base(device, AttributeDefinitions, RelationshipDefinitions)
        {
            Type = typeName;
            // The device has no separate id of its own here: Id is its InventoryLocationId. A
            // device at location 42 therefore gets Id "42", and its inventorylocation relationship
            // also carries 42.
            Id = device.InventoryLocationId.ToString();
        }

        /// <summary>
        /// Returns the same static list that was passed to the base constructor.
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
        /// Content returned by a gettoolcontrolapidoc call.
        /// </summary>
        public static string GetDocumentation()
        {
            const string docs = "The ApiDevice class defines a component of the Tool Control System that can " +
                "issue and/or return tools, such as an optical toolbox or an RFID cabinet.";

            // Combines the summary with both lists, so a definition added above is also
            // documented.
            return AbstractApiModel<WcfDevice>.FormatDocumentation(docs, AttributeDefinitions, RelationshipDefinitions);
        }

    }
}
