/*
 * Wraps tool maintenance records in API models that are described by lists of named property
 * definitions. Each definition pairs a name with a getter, and for writable attributes a setter,
 * plus type and description text. The two collection models, for a master maintenance and for a
 * tool, hold a list of WcfToolMaintenance records and expose it as one required "instances"
 * relationship. ApiToolMaintenanceInstance wraps a single record, with five optional writable
 * attributes and two required read-only relationships to a tool and a master maintenance. Each
 * concrete class sets its own Type and Id in its constructor.
 */
using Newtonsoft.Json;

using System;
using System.Collections.Generic;

using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    /// <summary>
    /// Holds the definition lists shared by both collection wrappers, which differ only in their
    /// Type string and in which id becomes their Id.
    /// </summary>
    public abstract class AbstractApiToolMaintenances : AbstractApiModel<List<WcfToolMaintenance>>
    {
        /// <summary>
        /// The static lists passed here are already initialized, because static field initializers
        /// run before any instance constructor.
        /// </summary>
        protected AbstractApiToolMaintenances(List<WcfToolMaintenance> maints)
            : base(maints, AttributeDefinitions, RelationshipDefinitions) { }
        protected override List<DynamicPropertyDefinition> GetAttributeDefinitions()
        {
            return AttributeDefinitions;
        }
        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions()
        {
            return RelationshipDefinitions;
        }
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>() { };
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>()
        {
            new DynamicPropertyDefinition()
            {
                // The getter returns the whole list unchanged, and both TypeName and ClassType
                // name the per-record instance type.
                Name="instances",
                ValueGetter = item => { return item; },
                TypeName=ApiToolMaintenanceInstance.typeName,
                ClassType=ApiToolMaintenanceInstance.typeName,
                Optional=false,
                Description="tool maintenance instances associated with the tool"
            }
        };
    }
    public class ApiToolMaintenancesForMasterMaintenance : AbstractApiToolMaintenances
    {
        /// <summary>
        /// Assigned to Type exactly as written; changing this string changes the type value these
        /// objects carry.
        /// </summary>
        public const string typeName = "toolmaintenancesformastermaintance";
        public ApiToolMaintenancesForMasterMaintenance(List<WcfToolMaintenance> maints, int masterMaintId)
            : base(maints)
        {
            this.Type = typeName;
            // Id is the master maintenance id, not taken from any record in the list; for example,
            // 17 becomes "17".
            this.Id = masterMaintId.ToString();
        }
        /// <summary>
        /// Passes the description text together with the shared definition lists to
        /// FormatDocumentation.
        /// </summary>
        public static string GetDocumentation()
        {
            return FormatDocumentation(
                "This controller provides the tool maintenances associated with a specified master maintenance ID in an ApiToolMaintenance class which contains a list of ApiToolMaintenanceInstance objects. ",
                AttributeDefinitions, RelationshipDefinitions);
        }
    }
    public class ApiToolMaintenancesForTool : AbstractApiToolMaintenances
    {
        public const string typeName = "toolmaintenancesfortool";
        public ApiToolMaintenancesForTool(List<WcfToolMaintenance> maints, int toolId)
            : base(maints)
        {
            this.Type = typeName;
            // Id is the tool id passed in by the caller, for example 5 becomes "5", whatever the
            // records in the list contain.
            this.Id = toolId.ToString();
        }
        public static string GetDocumentation()
        {
            return FormatDocumentation(
                "This controller provides the tool maintenances associated with a specified tool instance ID in an ApiToolMaintenance class which contains a list of ApiToolMaintenanceInstance objects.  It also allows updating a specific tool maintenance instance by specifying the new ApiToolMaintenanceInstance to the patch method.",
                AttributeDefinitions, RelationshipDefinitions);
        }
    }
    public class ApiToolMaintenanceInstance : AbstractApiModel<WcfToolMaintenance>
    {
        public ApiToolMaintenanceInstance(WcfToolMaintenance maint) : base(maint, AttributeDefinitions, RelationshipDefinitions)
        {
            this.Type = typeName;
            // Id comes from ToolId, not MasterMaintenanceId, so records for tool 5 under master
            // maintenances 2 and 3 both get Id "5"; the master maintenance is only exposed as a
            // relationship.
            this.Id = maint.ToolId.ToString();
        }
        /// <summary>
        /// Lets Newtonsoft.Json create an instance during deserialization without needing a
        /// WcfToolMaintenance to wrap.
        /// </summary>
        [JsonConstructor]
        private ApiToolMaintenanceInstance() { }
        protected override List<DynamicPropertyDefinition> GetAttributeDefinitions()
        {
            return AttributeDefinitions;
        }
        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions()
        {
            return RelationshipDefinitions;
        }
        public static readonly string typeName = "toolmaintenanceinstance";
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>(){
            new DynamicPropertyDefinition()
            {
                // Each setter takes a pair whose Item1 is the record being written and whose Item2
                // is the new value; the date fields assign Item2 directly.
                Name="datelastmaintenance",
                ValueGetter = item => { return item.DateLastMaintenance; },
                ValueSetter = x => { x.Item1.DateLastMaintenance = x.Item2; },
                ClassType="datetime",
                Optional=true,
                Description="date of the last maintenance for the associated master maintenance that was conducted on the associated tool instance"
            },
            new DynamicPropertyDefinition()
            {
                Name="cycles",
                ValueGetter = item => { return item.Cycles; },
                ValueSetter = x => { x.Item1.Cycles = (uint)x.Item2; },
                ClassType="int",
                Optional=true,
                Description="number of maintenances for the associated master maintenance that have been conducted on the associated tool instance"
            },
            new DynamicPropertyDefinition()
            {
                Name="uses",
                ValueGetter = item => { return item.Uses; },
                ValueSetter = x => { x.Item1.Uses = (uint)x.Item2; },
                ClassType="int",
                Optional=true,
                Description="number of times the associated tool instance has been used since the last maintenance for the associated master maintenance was conducted"
            },
            new DynamicPropertyDefinition()
            {
                Name="issues",
                ValueGetter = item => { return item.Issues; },
                ValueSetter = x => { x.Item1.Issues = (uint)x.Item2; },
                ClassType="int",
                Optional=true,
                Description="number of times the associated tool instance has been issued since the last maintenance for the associated master maintenance was conducted"
            },
            new DynamicPropertyDefinition()
            {
                Name="duedate",
                ValueGetter = item => { return item.DueDate; },
                ValueSetter = x => { x.Item1.DueDate = x.Item2; },
                ClassType="datetime",
                Optional=true,
                Description="date when the associated tool instance will be overdue for the associated master maintenance"
            }
        };
        /// <summary>
        /// These relationships have getters that return ids but no setters, so only the attributes
        /// above carry setters.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions =
            new List<DynamicPropertyDefinition>(){
                new DynamicPropertyDefinition()
                {
                    // The getter returns the raw ToolId, and TypeName "tools" names the resource
                    // type that this id refers to.
                    Name="tool",
                    ValueGetter = item => { return item.ToolId; },
                    TypeName="tools",
                    ClassType="tools",
                    Optional=false,
                    Description="associated tool instance"
                },
                new DynamicPropertyDefinition()
                {
                    Name="mastermaintenance",
                    ValueGetter = item => { return item.MasterMaintenanceId; },
                    TypeName="mastermaintenances",
                    ClassType="mastermaintenances",
                    Optional=false,
                    Description="associated master maintenance"
                }
        };
        /// <summary>
        /// Supplies the condition location for invalid attribute values of this class; the next
        /// line does the same for relationship values.
        /// </summary>
        protected override ConditionLocations AttributeErrorCondition { get { return ConditionLocations.ApiToolMaintenanceInstanceAttributeInvalidValue; } }
        protected override ConditionLocations RelationshipErrorCondition { get { return ConditionLocations.ApiToolMaintenanceInstanceRelationshipInvalidValue; } }
        /// <summary>
        /// Assigns a new, empty WcfToolMaintenance to UpdateObject each time it is called, so any
        /// field no setter writes keeps its default value.
        /// </summary>
        protected override void CreateNewUpdateObject()
        {
            UpdateObject = new WcfToolMaintenance();
        }
        /// <summary>
        /// Builds documentation for this class from the same definition lists the constructor uses,
        /// so the documentation follows any change made to those lists.
        /// </summary>
        public static string GetDocumentation()
        {
            return FormatDocumentation(
                "The ApiToolMaintenanceInstance class associates a tool instance with a master maintenance and stores the current tool values applicable to the master maintenance.",
                AttributeDefinitions, RelationshipDefinitions);
        }
    }
}
