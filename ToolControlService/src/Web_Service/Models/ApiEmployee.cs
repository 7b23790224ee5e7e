/*
 * Exposes an employee update record as an API resource by describing each of its fields in two
 * static tables of DynamicPropertyDefinition entries. Each entry gives a name, a getter that reads
 * the value from a WcfEmployeeUpdate, an optional setter that writes an incoming value back, a
 * type label, whether the field may be omitted, the permission that gates a patch, and a
 * description. The constructor hands the wrapped update and both tables to the AbstractApiModel
 * base, then fills in Type and Id. The overrides return the same tables, build a fresh update
 * object for the parameterless path, name the error-condition locations and turn the tables into
 * documentation text.
 */
using System;
using System.Collections.Generic;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Newtonsoft.Json;

namespace ToolControlService.Web_Service.Models
{
    public class ApiEmployee : AbstractApiModel<WcfEmployeeUpdate>
    {
        /// <summary>
        /// Resource type string that the constructor assigns to Type for every instance.
        /// </summary>
        public const string typeName = "employees";

        /// <summary>
        /// A list of attributes as defined by this API model. Attributes should only contain
        /// the actual property values of the object with the exception of links which are
        /// modeled as <see cref="Link"/> objects.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>()
        {
            new DynamicPropertyDefinition()
            {
                // The first three attributes set neither a ValueSetter nor a PatchPermission, so
                // this table gives them no way to be written back; they are only read.
                Name = "displayname",
                ValueGetter = (item) =>
                {
                    // Getters receive the wrapped update and read through its Employee member, so
                    // an update whose Employee is null throws a NullReferenceException here.
                    return item.Employee.DisplayName;
                },
                ClassType = "string",
                Optional = false,
                Description = "combination of the first name, middle initial, last name and title used for most system screens to identify the employee."
            },
            new DynamicPropertyDefinition()
            {
                Name = "imageupdated",
                ValueGetter = (item) =>
                {
                    // Reported with the "datetime" label; the getter returns whatever
                    // Employee.ImageUpdated holds, whether or not an image exists.
                    return item.Employee.ImageUpdated;
                },
                ClassType = "datetime",
                Optional = false,
                Description = "last date and time that the employee image was updated if an associated image exists"
            },
            new DynamicPropertyDefinition()
            {
                Name = "deactivated",
                ValueGetter = (item) =>
                {
                    // Marked optional, but with no setter this flag can only be reported through
                    // this table, not changed by it.
                    return item.Employee.Deactivated;
                },
                ClassType = "boolean",
                Optional = true,
                Description = "when set TRUE all employee permissions have been/will be removed; employees are deactivated rather than deleted to preserve the history of their actions"
            },
            new DynamicPropertyDefinition()
            {
                Name = "lastname",
                ValueGetter = (item) =>
                {
                    // Lastname is the first writable attribute and the only required one among the
                    // writable attributes.
                    return item.Employee.LastName;
                },

                ValueSetter = (x) =>
                {
                    // The setter argument carries both the target update (x.item) and the incoming
                    // value (x.value); string setters assign the value with no conversion or
                    // validation.
                    x.item.Employee.LastName = x.value;
                },

                ClassType = "string",
                PatchPermission = Permissions.Roaming,
                Optional = false,
                Description = "surname of the employee."
            },
            new DynamicPropertyDefinition()
            {
                Name = "firstname",
                ValueGetter = (item) =>
                {
                    // Firstname, middleinitial, title and customerid follow the lastname pattern
                    // and share its Roaming permission, but they are optional.
                    return item.Employee.FirstName;
                },

                ValueSetter = (x) =>
                {
                    x.item.Employee.FirstName = x.value;
                },

                ClassType = "string",
                PatchPermission = Permissions.Roaming,
                Optional = true,
                Description = "first name of the employee."
            },
            new DynamicPropertyDefinition()
            {
                Name = "middleinitial",
                ValueGetter = (item) =>
                {
                    return item.Employee.MiddleInitial;
                },

                ValueSetter = (x) =>
                {
                    x.item.Employee.MiddleInitial = x.value;
                },

                ClassType = "string",
                PatchPermission = Permissions.Roaming,
                Optional = true,
                Description = "middle initial of the employee."
            },
            new DynamicPropertyDefinition()
            {
                Name = "title",
                ValueGetter = (item) =>
                {
                    return item.Employee.Title;
                },

                ValueSetter = (x) =>
                {
                    x.item.Employee.Title = x.value;
                },

                ClassType = "string",
                PatchPermission = Permissions.Roaming,
                Optional = true,
                Description = "employee title such as Dr., Captain, Major, etc..."
            },
            new DynamicPropertyDefinition()
            {
                Name = "customerid",
                ValueGetter = (item) =>
                {
                    return item.Employee.CustomerId;
                },

                ValueSetter = (x) =>
                {
                    x.item.Employee.CustomerId = x.value;
                },

                ClassType = "string",
                PatchPermission = Permissions.Roaming,
                Optional = true,
                Description = "customer assignable unique ID such as your company employee ID."
            },
            new DynamicPropertyDefinition()
            {
                Name = "username",
                ValueGetter = (item) =>
                {
                    // Unlike the name fields, patching username is gated by UserAccess rather than
                    // Roaming.
                    return item.Employee.UserName;
                },

                ValueSetter = (x) =>
                {
                    x.item.Employee.UserName = x.value;
                },

                ClassType = "string",
                PatchPermission = Permissions.UserAccess,
                Optional = true,
                Description = "user name required for access to the admin application"
            },
            new DynamicPropertyDefinition()
            {
                Name = "email",
                ValueGetter = (item) =>
                {
                    // Email, cellphone and carrier form one group, all gated by the Communications
                    // permission.
                    return item.Employee.Email;
                },

                ValueSetter = (x) =>
                {
                    x.item.Employee.Email = x.value;
                },

                ClassType = "string",
                PatchPermission = Permissions.Communications,
                Optional = true,
                Description = "email address used to send the employee tool system notifications or scheduled reports"
            },
            new DynamicPropertyDefinition()
            {
                Name = "cellphone",
                ValueGetter = (item) =>
                {
                    return item.Employee.CellPhone;
                },

                ValueSetter = (x) =>
                {
                    x.item.Employee.CellPhone = x.value;
                },

                ClassType = "string",
                PatchPermission = Permissions.Communications,
                Optional = true,
                Description = "phone number that would be used to text tool system notifications; (US carriers only)"
            },
            new DynamicPropertyDefinition()
            {
                Name = "carrier",
                ValueGetter = (item) =>
                {
                    return item.Employee.Carrier;
                },

                ValueSetter = (x) =>
                {
                    // Carrier is the only attribute whose setter casts to int, so an incoming
                    // value that cannot convert to int fails at this cast and nothing is stored.
                    x.item.Employee.Carrier = (int) x.value;
                },

                ClassType = "int",
                PatchPermission = Permissions.Communications,
                Optional = true,
                Description = "cellular phone carrier; 1-AT&T, 2-Verizon, 3-Sprint, 4-T-Mobile; this is required if using the cellphone to text notifications; (US carriers only)"
            },
            new DynamicPropertyDefinition()
            {
                Name = "badge",
                ValueGetter = (item) =>
                {
                    // Badge has its own UpdateBadge permission, separate from the other writable
                    // attributes.
                    return item.Employee.Badge;
                },

                ValueSetter = (x) =>
                {
                    x.item.Employee.Badge = x.value;
                },

                ClassType = "string",
                PatchPermission = Permissions.UpdateBadge,
                Optional = true,
                Description = "badge identification raw (unformatted) data; required for access to any device"
            }
        };

        /// <summary>
        /// A list of relationships as defined by this API model. Relationships should
        /// only contain <see cref="Link"/> and <see cref="LinkageObject"/> objects.
        /// </summary>
        [JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>()
        {
            new DynamicPropertyDefinition()
            {
                // Relationship getters return ids rather than objects. The setters expect a
                // linkage value shaped as data.id for one link, or data as a list of such entries
                // for many links. TypeName names the resource type the id refers to.
                Name = "homelocation",
                ValueGetter = (item) =>
                {
                    return item.Employee.HomeLocationId;
                },

                ValueSetter = (x) =>
                {
                    // The linked id is cast to int and stored directly; for example, data.id of 7
                    // sets HomeLocationId to 7, replacing the -1 that CreateNewUpdateObject starts
                    // with.
                    x.item.Employee.HomeLocationId = (int) x.value.data.id;
                },

                TypeName = "locations",
                ClassType = "locations",
                PatchPermission = Permissions.LocationBased,
                Optional = false,
                Description = "location where the employee is administered"
            },
            new DynamicPropertyDefinition()
            {
                Name = "language",
                ValueGetter = (item) =>
                {
                    // The Languages enum is exposed as a nullable int, so the relationship carries
                    // the enum's numeric value as its id.
                    return (int?) item.Employee.Language;
                },

                ValueSetter = (x) =>
                {
                    // Casting back to Languages accepts any int, so an id with no named enum
                    // member is still stored as that number.
                    x.item.Employee.Language = (Languages) x.value.data.id;
                },

                TypeName = "languages",
                ClassType = "languages",
                PatchPermission = Permissions.Roaming,
                Optional = true,
                Description = "language used when the employee accesses the system"
            },
            new DynamicPropertyDefinition()
            {
                Name = "temporarybadge",
                ValueGetter = (item) =>
                {
                    // The link uses the employee's own Id, not a badge id, and is present only
                    // while TemporaryBadge is non-null; otherwise the getter returns null. With
                    // ValueSetter null and no PatchPermission, this relationship is read-only.
                    return (item.Employee.TemporaryBadge != null) ? (int?) item.Employee.Id : null;
                },

                ValueSetter = null,
                TypeName = "temporarybadges",
                ClassType = "temporarybadges",
                Optional = true,
                Description = "badge information used for temporary toolbox access"
            },
            new DynamicPropertyDefinition()
            {
                Name = "groups",
                ValueGetter = (item) =>
                {
                    // Group membership lives on the update itself (item.Groups), not on its
                    // Employee.
                    return item.Groups;
                },

                ValueSetter = (x) =>
                {
                    // The setter rebuilds the whole membership list from the incoming data array
                    // rather than merging it. For example, data [{id:3},{id:5}] gives Groups [3,
                    // 5], and an empty array clears all memberships.
                    List<int> groupids = new List<int>();

                    foreach(var item in x.value.data)
                    {
                        groupids.Add((int) item.id);
                    }

                    x.item.Groups = groupids;
                },

                TypeName = "groups",
                ClassType = "groups",
                PatchPermission = Permissions.Roaming,
                Optional = true,
                Description = "all groups of which this employee is a member"
            },
            new DynamicPropertyDefinition()
            {
                Name = "profiles",
                ValueGetter = (item) =>
                {
                    return item.LocationProfiles;
                },

                ValueSetter = (x) =>
                {
                    // Each incoming entry pairs a location id with a nested profile link. For
                    // example, {id:4, relationships:{profile:{data:{id:9}}}} becomes TargetID 4
                    // and ProfileID 9. As with groups, the whole list is replaced.
                    List<WcfProfileRelation> profileRelations = new List<WcfProfileRelation>();

                    foreach(var item in x.value.data)
                    {
                        profileRelations.Add(new WcfProfileRelation()
                        {
                            TargetID = (int) item.id,
                            ProfileID = (int) item.relationships.profile.data.id
                        });
                    }

                    x.item.LocationProfiles = profileRelations;
                },

                TypeName = "locations",
                ClassType = "locations",
                PatchPermission = Permissions.Roaming,
                Optional = true,
                Description = "all location profiles granted to the employee"
            }
        };

        /// <summary>
        /// Constructs a new API Employee object using an existing employee
        /// update object.
        /// </summary>
        /// <param name="update">The data object to wrap.</param>
        public ApiEmployee(WcfEmployeeUpdate update) : base(update, AttributeDefinitions, RelationshipDefinitions)
        {
            // Set after the base constructor runs. The numeric employee id is turned into the
            // string Id, so 42 becomes "42".
            this.Type = typeName;
            this.Id = update.Employee.Id.ToString();
        }

        /// <summary>
        /// Both overrides return the shared static lists, so any change to those lists affects
        /// every ApiEmployee instance as well as the generated documentation.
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
        /// Constructs a new, empty employee object. This should only be used by
        /// Newtonsoft when deserializing an object received over a stream.
        /// </summary>
        [JsonConstructor]
        private ApiEmployee() : base() { }

        /// <summary>
        /// Creates an Employee up front so that the getters and setters, which dereference
        /// item.Employee, have an object to work on. HomeLocationId starts at -1 until a
        /// homelocation link is set. Groups and LocationProfiles are left at their defaults here.
        /// </summary>
        protected override void CreateNewUpdateObject()
        {
            this.UpdateObject = new WcfEmployeeUpdate()
            {
                Employee = new WcfEmployee()
                {
                    HomeLocationId = -1
                }
            };
        }

        /// <summary>
        /// Condition location that is reported when processing an attribute fails.
        /// </summary>
        protected override ConditionLocations AttributeErrorCondition
        {
            get
            {
                return ConditionLocations.EditEmployee;
            }
        }

        /// <summary>
        /// Condition location that is reported when processing a relationship fails; it is kept
        /// separate from the attribute one.
        /// </summary>
        protected override ConditionLocations RelationshipErrorCondition
        {
            get
            {
                return ConditionLocations.RelationshipsEmployee;
            }
        }

        /// <summary>
        /// The documentation is built from the same two tables that drive reading and patching, so
        /// adding or changing an entry also changes the documentation text.
        /// </summary>
        public static string GetDocumentation()
        {
            return FormatDocumentation("The ApiEmployee class defines an employee/user in the tool control system.",
                ApiEmployee.AttributeDefinitions,
                ApiEmployee.RelationshipDefinitions);
        }
    }
}
