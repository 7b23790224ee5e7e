/*
 * Wraps a WcfEventLog record as a read-only API model whose exposed fields come from two static
 * tables of property definitions: plain attributes and relationships to other resource types. The
 * constructor passes the record and both tables to the AbstractApiModel base, then sets the
 * resource type to "eventlogs" and the id to the record's ID as text. The same two lists are
 * returned by the overridden getters and passed to FormatDocumentation, so a definition added to
 * either list reaches all three. For the two polymorphic relationships, the target resource type
 * is picked per record from its DataType through GetDataType.
 */
using System;
using System.Collections.Generic;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    /// <summary>
    /// The ApiEventlog class defines an event that has occurred in the tool control system. All 
    /// Event Logs are created by the Tool Control System and are not editable.
    /// </summary>
    public class ApiEventlog : AbstractApiModel<WcfEventLog>
    {
        /// <summary>
        /// Shared by every instance and by the static GetDocumentation, and marked JsonIgnore so
        /// Newtonsoft.Json leaves the table itself out of serialized output. Each entry's
        /// ValueGetter reads one field straight off the WcfEventLog passed in as item.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition()
            {
                // eventtime is the only attribute marked Optional = false. The rest may be absent
                // for event kinds where they do not apply, such as drawer outside an optical
                // toolbox.
                Name = "eventtime",
                ValueGetter = (item) => item.EventTime,
                ClassType = "datetime",
                Optional = false,
                Description = "time in UTC that the event occurred"
            },
            new DynamicPropertyDefinition()
            {
                Name = "drawer",
                ValueGetter = (item) => item.Drawer,
                ClassType = "int",
                Optional = true,
                Description = "drawer associated with this event; valid for optical toolbox only"
            },
            new DynamicPropertyDefinition()
            {
                Name = "workorder",
                ValueGetter = (item) => item.WorkOrder,
                ClassType = "string",
                Optional = true,
                Description = "customer assigned string that can be assigned when a tool is issued"
            },
            new DynamicPropertyDefinition()
            {
                Name = "quantity",
                ValueGetter = (item) => item.Quantity,
                ClassType = "decimal",
                Optional = true,
                Description = "quantity/amount; for example, a quantity of 3 rags were issued"
            },
            new DynamicPropertyDefinition()
            {
                Name = "data",
                ValueGetter = (item) => item.Data,
                ClassType = "string",
                Optional = true,
                Description = "additional event information; intended for human interpretation; do not attempt to parse"
            }
        };

        /// <summary>
        /// Each relationship pairs a ValueGetter that yields the related object's id with a
        /// TypeName naming the resource type that id belongs to. Only action, locationsource and
        /// parentsourcelocation are marked non-optional. roi is the only entry that sets
        /// IncludeSupported to false. dataidwas and dataidis supply a TypeNameGetter instead of a
        /// fixed TypeName, because their target type varies per record.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition()
            {
                // The cast turns the Action enum into its numeric value, so the related
                // "logactions" object is identified by that number rather than by the enum name.
                Name = "action",
                ValueGetter = (item) => (int)item.Action,
                TypeName = "logactions",
                ClassType = "logactions",
                Optional = false,
                Description = "type of event that occurred such as a tool was issued or an employee was updated."
            },
            new DynamicPropertyDefinition()
            {
                Name = "tool",
                ValueGetter = (item) => item.ToolId,
                TypeName = "tools",
                ClassType = "tools",
                Optional = true,
                Description = "associated tool"
            },
            new DynamicPropertyDefinition()
            {
                Name = "roi",
                IncludeSupported = false,
                ValueGetter = (item) => item.RoiID,
                TypeName = "roi",
                ClassType = "roi",
                Optional = true,
                Description = "region of interest of the tool in the drawer; valid for optical toolbox only"
            },
            new DynamicPropertyDefinition()
            {
                Name = "locationsource",
                ValueGetter = (item) => item.LocationSourceID,
                TypeName = "locations",
                ClassType = "locations",
                Optional = false,
                Description = "location where the event occurred."
            },
            new DynamicPropertyDefinition()
            {
                Name = "locationdest",
                ValueGetter = (item) => item.LocationDestID,
                TypeName = "locations",
                ClassType = "locations",
                Optional = true,
                Description = "location where the tool was expected to be"
            },
            new DynamicPropertyDefinition()
            {
                Name = "locationgeneric",
                ValueGetter = (item) => item.LocationGenericID,
                TypeName = "locationgenerics",
                ClassType = "locationgenerics",
                Optional = true,
                Description = "sub-location of the locationdest"
            },
            new DynamicPropertyDefinition()
            {
                Name = "parentaffectedemployee",
                ValueGetter = (item) => item.ParentAffEmpID,
                TypeName = "locations",
                ClassType = "locations",
                Optional = true,
                Description = "home/administrative location of the affected employee; used for event filtering by location"
            },
            new DynamicPropertyDefinition()
            {
                Name = "parentsourcelocation",
                ValueGetter = (item) => item.ParentSourceID,
                TypeName = "locations",
                ClassType = "locations",
                Optional = false,
                Description = "parent/administrative location of the locationsource associated with the event"
            },
            new DynamicPropertyDefinition()
            {
                Name = "parentdest",
                ValueGetter = (item) => item.ParentDestID,
                TypeName = "locations",
                ClassType = "locations",
                Optional = true,
                Description = "parent/administrative location of the locationdest associated with the event"
            },
            new DynamicPropertyDefinition()
            {
                Name = "parentgroup",
                ValueGetter = (item) => item.ParentGroupID,
                TypeName = "locations",
                ClassType = "locations",
                Optional = true,
                Description = "parent/administrative location of the group associated with the event"
            },
            new DynamicPropertyDefinition()
            {
                Name = "employee",
                ValueGetter = (item) => item.EmployeeId,
                TypeName = "employees",
                ClassType = "employees",
                Optional = true,
                Description = "employee responsible for the event"
            },
            new DynamicPropertyDefinition()
            {
                Name = "affectedemployee",
                ValueGetter = (item) => item.AffectedEmployeeId,
                TypeName = "employees",
                ClassType = "employees",
                Optional = true,
                Description = "employee associated by the event"
            },
            new DynamicPropertyDefinition()
            {
                Name = "group",
                ValueGetter = (item) => item.GroupID,
                TypeName = "groups",
                ClassType = "groups",
                Optional = true,
                Description = "group associated with the event"
            },
            new DynamicPropertyDefinition()
            {
                Name = "device",
                ValueGetter = (item) => item.DeviceID,
                TypeName = "devices",
                ClassType = "devices",
                Optional = true,
                Description = "device that contains the locationsource"
            },
            new DynamicPropertyDefinition()
            {
                Name = "dataidwas",
                ValueGetter = (item) => item.DataIDWas,
                TypeNameGetter = (item) => GetDataType(item),
                ClassType = "datatype",
                Optional = true,
                Description = "object associated with event; type of object is defined by datatype; when an association is being changed this is the previously associated object"
            },
            new DynamicPropertyDefinition()
            {
                Name = "dataidis",
                ValueGetter = (item) => item.DataIDIs,
                TypeNameGetter = (item) => GetDataType(item),
                ClassType = "datatype",
                Optional = true,
                Description = "object associated with event; type of object is defined by datatype; when an association is being changed this is the newly associated object"
            },
        };

        /// <summary>
        /// Built from a single log record. The base constructor receives the same static tables
        /// that the getters below return, so both paths see identical definitions.
        /// </summary>
        public ApiEventlog(WcfEventLog log)
            : base(log, AttributeDefinitions, RelationshipDefinitions)
        {
            // Type is assigned after the base constructor has run, using the shared constant so
            // every instance reports the same resource type.
            this.Type = typeName;
            // The numeric record ID is exposed as a string id. For example, a log with ID 42 gets
            // Id "42".
            this.Id = log.ID.ToString();
        }

        /// <summary>
        /// Resource type name used for Type on every instance.
        /// </summary>
        public const string typeName = "eventlogs";

        /// <summary>
        /// Returns the shared static list rather than a copy, so anything that changes the returned
        /// list changes it for all instances and for the documentation.
        /// </summary>
        protected override List<DynamicPropertyDefinition> GetAttributeDefinitions()
        {
            return AttributeDefinitions;
        }

        /// <summary>
        /// Like the attribute getter, this hands back the one shared relationship list.
        /// </summary>
        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions()
        {
            return RelationshipDefinitions;
        }

        /// <summary>
        /// Used by the TypeNameGetter lambdas of dataidwas and dataidis, so the target type follows
        /// each log's own DataType. For example, a log whose DataType is Tool gets "tools", and its
        /// DataIDIs is then read as a tool id.
        /// </summary>
        private static string GetDataType(WcfEventLog log)
        {
            return GetDataType(log.DataType);
        }

        /// <summary>
        /// Maps an event data kind to the resource type name used for relationship links. Most
        /// names match the relationship TypeNames above. Personnel maps to "groups", not to a
        /// personnel type.
        /// </summary>
        public static string GetDataType(EventLogDataTypes dataType)
        {
            // Every member listed returns from inside the switch, so control only reaches the
            // throw below for a value that no case names.
            switch (dataType)
            {
                // Personnel records are linked as "groups", the same type used by the group
                // relationship.
                case EventLogDataTypes.Personnel:
                    return "groups";
                case EventLogDataTypes.Location:
                    return "locations";
                case EventLogDataTypes.LocationTemplate:
                    return "locationtemplates";
                case EventLogDataTypes.MaintenanceType:
                    return "maintenancetypes";
                case EventLogDataTypes.MasterTool:
                    return "mastertools";
                case EventLogDataTypes.Profile:
                    return "profiles";
                case EventLogDataTypes.StatusType:
                    return "statustypes";
                case EventLogDataTypes.GenericLocation:
                    return "locationgenerics";
                case EventLogDataTypes.Tool:
                    return "tools";
                case EventLogDataTypes.Unit:
                    return "units";
                case EventLogDataTypes.Verification:
                    // Unlike the other results, "verification" is singular.
                    return "verification";
                case EventLogDataTypes.Employee:
                    return "employees";
                // These kinds have no resource type to link to, so null is returned and the
                // dataidwas/dataidis links carry no type name.
                case EventLogDataTypes.None:
                case EventLogDataTypes.AccessPin:
                case EventLogDataTypes.AddressBook:
                case EventLogDataTypes.AddressEmployees:
                case EventLogDataTypes.Badge:
                case EventLogDataTypes.Data:
                case EventLogDataTypes.Command:
                case EventLogDataTypes.AddressGroups:
                case EventLogDataTypes.LocationMaterial:
                case EventLogDataTypes.Tlm:
                case EventLogDataTypes.Definition:
                case EventLogDataTypes.MasterMaterial:
                case EventLogDataTypes.Action:
                case EventLogDataTypes.Manifest:
                case EventLogDataTypes.Parameter:
                case EventLogDataTypes.LocationMasterMaterial:
                case EventLogDataTypes.Vendor:
                    return null;
            }

            // Reached for any value no case names, such as an integer cast to EventLogDataTypes
            // outside its members. Building the type name for dataidwas or dataidis on such a
            // record throws NotImplementedException.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Static and instance-free, so the API description can be produced without any log record.
        /// It reuses the class summary text together with both definition tables.
        /// </summary>
        public static string GetDocumentation()
        {
            // The description string repeats the class summary so the generated documentation and
            // the source describe the model the same way.
            return FormatDocumentation("The ApiEventlog class defines an event that has occurred in the tool control system. All " +
                "Event Logs are created by the Tool Control System and are not editable.",
                AttributeDefinitions, RelationshipDefinitions);
        }
    }
}
