using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    /// <summary>
    /// ApiIssuedToolInstance is the API class that defines the attributes and relationships associated
    /// with a specific issued tool instance
    /// </summary>
    public class ApiIssuedToolInstance : AbstractApiModel<WcfIssuedTool>
    {
        /// <summary>
        /// typeName is the identifying tag for this model
        /// </summary>
        public static readonly string typeName = "issuedtoolInstance";

        /// <summary>
        /// Constructor. Copy over the relevant properties from the WCF issued tool information
        /// </summary>
        /// <param name="issuedTool">WCF issued tool information</param>
        public ApiIssuedToolInstance(WcfIssuedTool issuedTool) : base(issuedTool, AttributeDefinitions, RelationshipDefinitions)
        {
            // The resource id is ToolId, the tool the issue came from, while the "tool"
            // relationship reports LoggingToolId; the two can differ, so the id does not always
            // match the linked tool.
            Type = typeName;
            // ToolId must be set on the incoming WCF object; a null issuedTool fails here and in
            // the base constructor.
            Id = issuedTool.ToolId.ToString();
        }

        /// <summary>
        /// Empty constructor for JSON deserialization
        /// </summary>
        [Newtonsoft.Json.JsonConstructor]
        private ApiIssuedToolInstance() : base() { }

        /// <summary>
        /// AttributeDefinitions provides mappings between WCF data members within the issued tool structure and the corresponding tag.
        /// Additional information for the WCF and database is also provided, such as whether the member is optional (not all ids
        /// will be utilized in 2.0) and the type (used for importing through IDE)
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>()
        {
            new DynamicPropertyDefinition()
            {
                // Each Name is the tag used in the API payload and in the generated documentation,
                // so renaming one changes the public contract for clients.
                Name = "workorder",
                ValueGetter = (item) => item.WorkOrder,
                ValueSetter = (x) => { x.Item1.WorkOrder = x.Item2; },
                ClassType = "string",
                Optional = true,
                Description = "customer assigned string"
            },
            new DynamicPropertyDefinition()
            {
                Name = "issuetime",
                ValueGetter = (item) => item.IssuedTime,
                ValueSetter = (x) => { x.Item1.IssuedTime = x.Item2; },
                ClassType = "datetime",
                Optional = false,
                Description = "date and time, in UTC, when the tool was issued"
            },
            new DynamicPropertyDefinition()
            {
                Name = "intransit",
                ValueGetter = (item) => item.InTransit,
                ValueSetter = (x) => { x.Item1.InTransit = x.Item2; },
                ClassType = "boolean",
                Optional = false,
                Description = "TRUE if the tool is currently being moved to a new location and the system is awaiting its arrival there"
            },
            new DynamicPropertyDefinition()
            {
                Name = "quantity",
                ValueGetter = (item) => item.Quantity,
                ValueSetter = (x) => { x.Item1.Quantity = (decimal)x.Item2; },
                ClassType = "decimal",
                Optional = false,
                Description = "amount of the tool that was issued"
            }
        };

        /// <summary>
        /// RelationShipDefinitions provides mappings between model to model inter-relations, and the corresponding tag.
        /// Additional information for the WCF and database is also provided, such as whether the member is optional (not all ids
        /// will be utilized in 2.0) and the type (used for importing through IDE)
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>()
        {
            new DynamicPropertyDefinition()
            {
                // Relationships with a null ValueSetter can only be read; a client cannot reassign
                // tool, consumablependingreturn or issuebehavior through this model.
                Name = "tool",
                ValueGetter = (item) => item.LoggingToolId,
                ValueSetter = null,
                TypeName = "tools",
                ClassType = "tools",
                Optional = false,
                Description = "tool instance currently associated with the issued tool; this may not be the tool from which the tool issue occurred"
            },
            new DynamicPropertyDefinition()
            {
                Name = "consumablependingreturn",
                ValueGetter = (item) => item.ToolId != item.LoggingToolId ? (int?)item.ToolId : null,
                ValueSetter = null,
                TypeName = "tools",
                ClassType = "tools",
                Optional = true,
                Description = "original tool instance from which the tool issue occurred; this may be different from the tool currently associated with the issued tool"
            },
            new DynamicPropertyDefinition()
            {
                Name = "issuebehavior",
                ValueGetter = (item) => (int)item.IssueBehavior,
                ValueSetter = null,
                TypeName = "issuebehaviors",
                ClassType = "issuebehaviors",
                Optional = false,
                Description = "type of tool that has been issued, such as durable or consumable"
            },
            new DynamicPropertyDefinition()
            {
                Name = "employee",
                ValueGetter = (item) => item.EmployeeId,
                ValueSetter = (x) => { x.Item1.EmployeeId = (int)x.Item2.data.id; },
                TypeName = "employees",
                ClassType = "employees",
                Optional = false,
                Description = "employee currently responsible for the issued tool"
            },
            new DynamicPropertyDefinition()
            {
                Name = "location",
                ValueGetter = (item) => item.LocationId,
                ValueSetter = (x) => { x.Item1.LocationId = (int)x.Item2.data.id; },
                TypeName = "locations",
                ClassType = "locations",
                Optional = true,
                Description = "location where the issued tool is expected to be"
            },
            new DynamicPropertyDefinition()
            {
                Name = "locationgeneric",
                ValueGetter = (item) => item.GenericId,
                ValueSetter = (x) => { x.Item1.GenericId = (int)x.Item2.data.id; },
                TypeName = "locationgenerics",
                ClassType = "locationgenerics",
                Optional = true,
                Description = "sub-location where the issued tool is expected to be"
            },
        };

        /// <summary>
        /// Gets the error condition raised for failures to convert to/from the attributes of this model
        /// </summary>
        protected override ConditionLocations AttributeErrorCondition { get { return ConditionLocations.IssuedToolErrorData; } }

        /// <summary>
        /// Gets the error condition raised for failures to convert to/from the relationships of this model
        /// </summary>
        protected override ConditionLocations RelationshipErrorCondition { get { return ConditionLocations.IssuedToolErrorLinks; } }

        /// <summary>
        /// Gets the list of attribute definitions that define the model
        /// </summary>
        /// <returns></returns>
        protected override List<DynamicPropertyDefinition> GetAttributeDefinitions()
        {
            // The same static list is returned to every instance, so changing it at runtime
            // affects all issued-tool models and the documentation.
            return AttributeDefinitions;
        }

        /// <summary>
        /// Gets the list of relationship definitions that define the model
        /// </summary>
        /// <returns></returns>
        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions()
        {
            // Returns the shared static list that the constructor also passes to the base class,
            // so both paths see identical definitions.
            return RelationshipDefinitions;
        }

        /// <summary>
        /// Create a new instance of the WCF update class used to communicate with the underlying system
        /// </summary>
        protected override void CreateNewUpdateObject()
        {
            // A fresh WcfIssuedTool starts with default values, so any field without a
            // ValueSetter, or not supplied by the client, stays at its default in the update sent
            // on.
            UpdateObject = new WcfIssuedTool();
        }

        /// <summary>
        /// Gets documentation about this model's attributes and relationships
        /// </summary>
        /// <returns>Model documentation</returns>
        public static string GetDocumentation()
        {
            // Attribute and relationship lists are passed in their declared order, so reordering
            // the definitions reorders the generated documentation.
            return FormatDocumentation("The ApiIssuedToolInstance class defines the information for an instance of a tool that is currently" +
                " issued in the tool control system.",
                AttributeDefinitions, RelationshipDefinitions);
        }
    }
}
