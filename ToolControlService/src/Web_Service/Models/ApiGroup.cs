/*
 * Presents a WcfGroupUpdate as a "groups" API resource, with two attributes (name, deactivated)
 * and three relationships (homelocation, employees, profiles) described by static definition
 * lists. Each definition pairs a getter that reads from the update object with a setter that
 * writes an incoming value back, where x.Item1 is the update object and x.Item2 is the incoming
 * value. The constructor hands both lists to the base class, and the overrides return the same
 * lists. CreateNewUpdateObject builds the blank update that those setters write into.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    public class ApiGroup : AbstractApiModel<WcfGroupUpdate>
    {
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition
            {
                Name = "name",
                ValueGetter = item => item.Group.Name,
                ValueSetter = x => x.Item1.Group.Name = x.Item2,
                ClassType = "string",
                Optional = false,
                Description = "customer-defined display name"
            },
            new DynamicPropertyDefinition
            {
                Name = "deactivated",
                ValueGetter = item => item.Group.Deactivated,
                ValueSetter = x => x.Item1.Group.Deactivated = x.Item2,
                ClassType = "boolean",
                Optional = false,
                Description = "when set to true all group permissions have been/will be removed; the group is still retained for historical purposes"
            },
        };

        [JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>
        {
            new DynamicPropertyDefinition
            {
                Name = "homelocation",
                ValueGetter = item => item.Group.HomeLocationId,
                ValueSetter = x => x.Item1.Group.HomeLocationId = (int)x.Item2.data.id,
                TypeName = "locations",
                ClassType = "locations",
                Optional = false,
                Description = "location where the group is administered"
            },
            new DynamicPropertyDefinition
            {
                Name = "employees",
                ValueGetter = item => item.Employees,
                ValueSetter = x =>
                {
                    // data is treated as a list here. Each entry's id becomes one member, so an
                    // empty data list replaces the membership with an empty list rather than
                    // leaving it unchanged.
                    var employees = new List<int>();
                    foreach ( var employee in x.Item2.data)
                    {
                        employees.Add((int)employee.id);
                    }
                    x.Item1.Employees = employees;
                },
                TypeName = "employees",
                ClassType = "employees",
                Optional = false,
                Description = "employees who are members of the group"
            },
            new DynamicPropertyDefinition
            {
                Name = "profiles",
                ValueGetter = item => item.LocationProfiles,
                ValueSetter = x =>
                {
                    // Each entry's own id becomes TargetID, and the nested
                    // relationships.profile.data.id becomes ProfileID. For example, {id: 5,
                    // relationships: {profile: {data: {id: 9}}}} yields TargetID 5 and ProfileID
                    // 9.
                    var profiles = new List<WcfProfileRelation>();
                    foreach ( var profile in x.Item2.data)
                    {
                        profiles.Add(new WcfProfileRelation
                        {
                            TargetID = (int)profile.id,
                            ProfileID = (int)profile.relationships.profile.data.id
                        });
                    }
                    // The whole list is replaced, not merged with existing profile relations.
                    x.Item1.LocationProfiles = profiles;
                },
                TypeName = "locations",
                ClassType = "locations",
                Optional = false,
                Description = "location profiles associated with the group"
            }
        };

        public const string typeName = "groups";

        public ApiGroup(WcfGroupUpdate group) : base(group, AttributeDefinitions, RelationshipDefinitions)
        {
            this.Type = typeName;
            // The resource id is the group's numeric id as text, for example 42 becomes "42".
            Id = group.Group.Id.ToString();
        }

        /// <summary>
        /// Kept private so only the deserializer uses it; the object it creates has no update
        /// object until CreateNewUpdateObject runs.
        /// </summary>
        [JsonConstructor]
        ApiGroup() { /* required for JSON deserializer */ }

        protected override List<DynamicPropertyDefinition> GetAttributeDefinitions()
        {
            return AttributeDefinitions;
        }

        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions()
        {
            return RelationshipDefinitions;
        }

        protected override void CreateNewUpdateObject()
        {
            // HomeLocationId starts at -1, so a homelocation that is never set leaves -1 rather
            // than a real location id.
            UpdateObject = new WcfGroupUpdate
            {
                Group = new WcfGroup
                {
                    HomeLocationId = -1
                }
            };
            // Only a numeric Id is copied onto the group; a null or non-numeric Id leaves Group.Id
            // as WcfGroup initialises it.
            if (int.TryParse(Id, out int result))
                UpdateObject.Group.Id = result;
        }
        /// <summary>
        /// Separate conditions let attribute failures and relationship failures be reported under
        /// different locations.
        /// </summary>
        protected override ConditionLocations AttributeErrorCondition => ConditionLocations.ApiGroupAttribute;
        protected override ConditionLocations RelationshipErrorCondition => ConditionLocations.ApiGroupRelationship;

        public static string GetDocumentation()
        {
            return FormatDocumentation(
                "The ApiGroup class defines a collection of employees with a set of common location profiles. Groups can also be used to assign common notifications all members.",
                AttributeDefinitions,
                RelationshipDefinitions
                );
        }

    }
}
