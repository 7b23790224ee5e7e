/*
 * Maps a WcfToolStatus to an API model with one attribute, the time the status was applied, and
 * four relationships: status type, tool, employee and issued tool. The static definition lists
 * drive reads through ValueGetter and writes through ValueSetter. Each relationship setter pulls
 * the id out of the posted relationship's data.id. Attribute and relationship validation errors
 * are tagged with two separate ConditionLocations values. Every instance built from a status
 * carries the id "-1".
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Web;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    public class ApiToolStatusInstance : AbstractApiModel<WcfToolStatus>
    {
        public static readonly string typeName = "toolstatusinstance";
        public ApiToolStatusInstance(WcfToolStatus status) : base(status, AttributeDefinitions, RelationshipDefinitions)
        {
            this.Type = typeName;
            // Id is fixed at "-1" rather than taken from the status.
            this.Id = "-1";
        }
        /// <summary>
        /// Json.NET deserialization uses this parameterless constructor, so Type and Id are not set
        /// here.
        /// </summary>
        [JsonConstructor]
        protected ApiToolStatusInstance() : base() { }
        #region definitions
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>()
        {
            new DynamicPropertyDefinition()
            {
                // This is the only attribute, and it is required.
                Name = "dateapplied",
                ValueGetter = item => item.DateApplied,
                ValueSetter = x => x.item.DateApplied = x.value,
                ClassType = "datetime",
                Optional = false,
                Description = "time at which the status was applied"
            }
        };
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>()
        {
            new DynamicPropertyDefinition()
            {
                // The setters cast the dynamic data.id to int. For example, a relationship body of
                // {"data":{"id":7}} sets StatusID to 7. The status type and tool are marked
                // ReadAndPostOnly, and the employee is optional. The last entry,
                // issuedreturnableconsumable, has a getter but no setter.
                Name = "statustype",
                ValueGetter = item => item.StatusID,
                ValueSetter = x => x.item.StatusID = (int)x.value.data.id,
                TypeName = "statustypes",
                ClassType = "statustypes",
                Optional = false,
                ReadAndPostOnly = true,
                Description = "associated status type"
            },
            new DynamicPropertyDefinition()
            {
                Name = "tool",
                ValueGetter = item => item.ToolID,
                ValueSetter = x => x.item.ToolID = (int)x.value.data.id,
                TypeName = "tools",
                ClassType = "tools",
                Optional = false,
                ReadAndPostOnly = true,
                Description = "associated tool instance"
            },
            new DynamicPropertyDefinition()
            {
                Name = "employee",
                ValueGetter = item => item.EmployeeID,
                ValueSetter = x => x.item.EmployeeID = (int)x.value.data.id,
                TypeName = "employees",
                ClassType = "employees",
                Optional = true,
                Description = "responsible employee"
            },
            new DynamicPropertyDefinition()
            {
                Name = "issuedreturnableconsumable",
                ValueGetter = item => item.ToolID,
                TypeName = "issuedtools",
                ClassType = "issuedtools",
                Optional = true,
                Description = "status is applied to the referenced consumable whose return is pending"
            }
        };
        #endregion
        protected override List<DynamicPropertyDefinition> GetAttributeDefinitions()
        {
            return AttributeDefinitions;
        }
        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions()
        {
            return RelationshipDefinitions;
        }
        /// <summary>
        /// Each call replaces UpdateObject with a new, empty WcfToolStatus.
        /// </summary>
        protected override void CreateNewUpdateObject()
        {
            this.UpdateObject = new WcfToolStatus();
        }
        /// <summary>
        /// Attribute errors and relationship errors report different condition codes, so the two
        /// cases can be told apart.
        /// </summary>
        protected override ConditionLocations AttributeErrorCondition => ConditionLocations.MobilePage_InvalidReturnableIssueStat;
        protected override ConditionLocations RelationshipErrorCondition => ConditionLocations.MobilePage_InvalidReturnableIssueStat2;
        /// <summary>
        /// The documentation text is built from the same definition lists that drive serialization.
        /// </summary>
        public static string GetDocumentation()
        {
            return FormatDocumentation(
                "The ApiToolStatusInstance class defines the status information for an instance of a tool in the tool control system",
                AttributeDefinitions, 
                RelationshipDefinitions);
        }
    }
}
