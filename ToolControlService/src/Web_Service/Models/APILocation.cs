/*
 * Exposes a location record, wrapped with its relationship data, as an API model by giving the
 * base class two static lists of named getter and setter lambdas. The constructor passes those
 * lists to the base, and the two Get overrides return the same lists. CreateNewUpdateObject
 * supplies a blank object for the setters to fill, and the two error-condition overrides select
 * the LocationsWebService condition entries. GetDocumentation joins a fixed description with both
 * lists.
 */
namespace ToolControlService.Web_Service.Models
{
    using System.Collections.Generic;

    using Newtonsoft.Json;

    using ToolControlDatabase.DataObjects;

    using ToolControlSystem.Enums;
    using ToolControlSystem.Wcf;

    /// <summary>
    /// API Model Definitions for ToolControl Locations objects.
    /// </summary>
    public class ApiLocation : AbstractApiModel<LocationWithRelationshipInfo>
    {
        /// <summary>
        /// The type name.
        /// </summary>
        public const string typeName = "locations";

        /// <summary>
        /// Initializes a new instance of the <see cref="ApiLocation"/> class.
        /// </summary>
        /// <param name="locationInfo">
        /// The location Info.
        /// </param>
        public ApiLocation(LocationWithRelationshipInfo locationInfo)
            : base(locationInfo, AttributeDefinitions, RelationshipDefinitions)
        {
            // The type string here is the same typeName constant that the parent and children
            // relationships use as their TypeName. Links from one location to another therefore
            // carry the same type as the location itself.
            this.Type = typeName;
            // The Id comes from the nested Location, not from the wrapper, and is turned into a
            // string: a location with Id 42 becomes "42". If locationInfo.Location is null, this
            // line throws a NullReferenceException.
            this.Id = locationInfo.Location.Id.ToString();
        }

        /// <summary>
        /// Gets the attribute definitions.
        /// </summary>
        /// <returns>
        /// The <see cref="List"/>.
        /// </returns>
        protected override List<DynamicPropertyDefinition> GetAttributeDefinitions()
        {
            // Returns the shared static list, the same instance handed to the base constructor.
            // Any change to it affects every ApiLocation. Static field initializers run before the
            // first instance is created, so the list is filled by the time this is called.
            return AttributeDefinitions;
        }

        /// <summary>
        /// Gets the relationship definitions.
        /// </summary>
        /// <returns>
        /// The <see cref="List"/>.
        /// </returns>
        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions()
        {
            // Returns the shared static RelationshipDefinitions list, so the overridden accessor
            // and the list given to the base constructor always match.
            return RelationshipDefinitions;
        }

        /// <summary>
        /// Attributes used for Json conversion handling
        /// </summary>
        [JsonConstructorAttribute]
        private ApiLocation()
        {
        }

        /// <summary>
        /// Override for <see cref="AbstractApiModel"/>.
        /// </summary>
        protected override void CreateNewUpdateObject()
        {
            // The blank update object is built from a WcfLocation whose type is
            // LocationTypes.NotSpecified and whose Id is -1. Null is passed for the four remaining
            // constructor arguments.
            this.UpdateObject = new LocationWithRelationshipInfo(
                new WcfLocation(LocationTypes.NotSpecified) { Id = -1 },
                null,
                null,
                null,
                null);
        }

        /// <summary>
        /// Override for <see cref="AbstractApiModel"/>.
        /// </summary>
        protected override ConditionLocations AttributeErrorCondition =>
            ConditionLocations.LocationsWebService_LocationStatuses_Attribute;

        /// <summary>
        /// Override for <see cref="AbstractApiModel"/>.
        /// </summary>
        protected override ConditionLocations RelationshipErrorCondition =>
            ConditionLocations.LocationsWebService_LocationStatuses_Relationship;

        /// <summary>
        /// Defines Location attributes.
        /// </summary>
        [JsonIgnoreAttribute]
        public static List<DynamicPropertyDefinition> AttributeDefinitions =
            new List<DynamicPropertyDefinition>
            {
                new DynamicPropertyDefinition
                {
                    // Each attribute reads or writes a property of item.Location. In the setters,
                    // Item1 is the target object and Item2 is the incoming value. Only customerid
                    // and notes set Optional to true; deactivated, name and tag leave it unset.
                    Name = "deactivated",
                    ValueGetter = item => item.Location.Deactivated,
                    ValueSetter = x => x.Item1.Location.Deactivated = x.Item2,
                    ClassType = "boolean",
                    Description =
                        "when set TRUE all associations to the location have been/will be removed and the "
                        + "location will no longer appear as active; the location is retained for historical references"
                },
                new DynamicPropertyDefinition
                {
                    Name = "customerid",
                    ValueGetter = item => item.Location.CustomerId,
                    ValueSetter = x => x.Item1.Location.CustomerId = x.Item2,
                    ClassType = "string",
                    Optional = true,
                    Description = "customer-defined unique ID"
                },
                new DynamicPropertyDefinition
                {
                    Name = "name",
                    ValueGetter = item => item.Location.Name,
                    ValueSetter = x => x.Item1.Location.Name = x.Item2,
                    ClassType = "string",
                    Description = "customer-defined display name"
                },
                new DynamicPropertyDefinition
                {
                    Name = "notes",
                    ValueGetter = item => item.Location.Notes,
                    ValueSetter = x => x.Item1.Location.Notes = x.Item2,
                    ClassType = "string",
                    Optional = true,
                    Description = "customer-defined notes/additional information"
                },
                new DynamicPropertyDefinition
                {
                    Name = "tag",
                    ValueGetter = item => item.Location.Tag,
                    ValueSetter = x => x.Item1.Location.Tag = x.Item2,
                    ClassType = "string",
                    Description = "barcode, RFID tag, etc. that uniquely identifies this location"
                }
            };

        /// <summary>
        /// Defines Location relationships.
        /// </summary>
        [JsonIgnoreAttribute]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions =
            new List<DynamicPropertyDefinition>
            {
                new DynamicPropertyDefinition
                {
                    // Five entries have only a ValueGetter: template, children, device,
                    // employeeprofiles and groupprofiles. Only locationtype and parent have
                    // setters, and both read x.Item2.data.id. Locationtype casts that value to the
                    // LocationTypes enum, while parent casts it to int and stores it in ParentId
                    // on the wrapper, not on Location. The locationtype getter casts the enum back
                    // to int, so both directions use the numeric value. The device getter returns
                    // the location's own Id when LocationType.IsDevice() is true and null
                    // otherwise. For example, a device-type location with Id 7 reports device 7,
                    // and any other location reports null.
                    Name = "template",
                    ValueGetter = item => item.Location.TemplateId,
                    TypeName = "locationtemplates",
                    ClassType = "locationtemplates",
                    Optional = true,
                    Description = "template of sub-locations for this location"
                },
                new DynamicPropertyDefinition
                {
                    Name = "locationtype",
                    ValueGetter = item => (int)item.Location.LocationType,
                    ValueSetter = x =>
                        x.Item1.Location.LocationType = (LocationTypes)x.Item2.data.id,
                    TypeName = "locationtypes",
                    ClassType = "locationtypes",
                    Description =
                        "type of location; for instance an organizational location, a work location, or an optical toolbox."
                },
                new DynamicPropertyDefinition
                {
                    Name = "parent",
                    ValueGetter = item => item.ParentId,
                    ValueSetter = x => x.Item1.ParentId = (int)x.Item2.data.id,
                    TypeName = typeName,
                    ClassType = "locations",
                    Optional = true,
                    Description = "parent location for this location"
                },
                new DynamicPropertyDefinition
                {
                    Name = "children",
                    ValueGetter = item => item.ChildIds,
                    TypeName = typeName,
                    ClassType = "locations",
                    Optional = true,
                    Description = "child locations for this location"
                },
                new DynamicPropertyDefinition
                {
                    Name = "device",
                    ValueGetter = item =>
                        item.Location.LocationType.IsDevice() == false
                            ? (int?)null
                            : item.Location.Id,
                    TypeName = "devices",
                    ClassType = "devices",
                    Optional = true,
                    Description = "device associated with this location"
                },
                new DynamicPropertyDefinition
                {
                    Name = "employeeprofiles",
                    ValueGetter = item => item.EmployeeProfiles,
                    TypeName = "employees",
                    ClassType = "employees",
                    Optional = true,
                    Description = "employee profiles associated with this location"
                },
                new DynamicPropertyDefinition
                {
                    Name = "groupprofiles",
                    ValueGetter = item => item.GroupProfiles,
                    TypeName = "groups",
                    ClassType = "groups",
                    Optional = true,
                    Description = "group profiles associated with this location"
                }
            };

        /// <summary>
        /// Gets the custom documentation for this controller class.
        /// </summary>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        public static string GetDocumentation()
        {
            // Passes the fixed description together with both static lists to the base
            // FormatDocumentation, so any entry added to either list is included in this text.
            return FormatDocumentation(
                "The ApiLocation class defines a location in the tool control system, such as an optical toolbox "
                + "or an organizational location. Locations can have a parent and multiple children which creates "
                + "a tree structure for organization. Locations are associated configurations, permission profiles, "
                + "etc. that will flow down the tree to the location's children.",
                AttributeDefinitions,
                RelationshipDefinitions);
        }
    }
}
