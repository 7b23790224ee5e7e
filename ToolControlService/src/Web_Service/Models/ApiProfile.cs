/*
 * Adapts a WcfProfileWithGrantables to the API model under the type name "profiles". Its name and
 * editable flag are exposed as attributes, and its allowed permissions and grantable profiles as
 * relationships. Each property is a DynamicPropertyDefinition whose getter reads from the wrapped
 * object and whose setter writes into one. The same static lists go to the base constructor and
 * are returned by the two overrides. CreateNewUpdateObject builds a blank profile with one entry
 * per Permissions value, all disallowed, and this is the array the permissions setter switches on
 * by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem.Enums;

namespace ToolControlService.Web_Service.Models {

    public class ApiProfile
        : AbstractApiModel<ToolControlSystem.Wcf.WcfProfileWithGrantables> {

        public const string typeName = "profiles";

        /// <summary>
        /// The API id is the decimal text of Profile.Id, so profile 7 becomes "7";
        /// CreateNewUpdateObject parses it back into an int.
        /// </summary>
        public ApiProfile(ToolControlSystem.Wcf.WcfProfileWithGrantables profileWithGrantables) :
            base(profileWithGrantables, AttributeDefinitions, RelationshipDefinitions) {
            Type = typeName;
            Id = profileWithGrantables.Profile.Id.ToString();
        }

        /// <summary>
        /// Parameterless constructor used by Newtonsoft.Json to deserialize incoming profiles;
        /// unlike the other constructor it sets neither Type nor Id itself.
        /// </summary>
        [Newtonsoft.Json.JsonConstructor]
        protected ApiProfile() { }

        protected override System.Collections.Generic.List<DynamicPropertyDefinition> GetAttributeDefinitions() {
            return AttributeDefinitions;
        }

        protected override System.Collections.Generic.List<DynamicPropertyDefinition> GetRelationshipDefinitions() {
            return RelationshipDefinitions;
        }

        protected override void CreateNewUpdateObject() {
            UpdateObject = new ToolControlSystem.Wcf.WcfProfileWithGrantables() {
                Profile = new ToolControlSystem.Wcf.WcfProfile()
            };
            // A non-numeric or absent id leaves Profile.Id at its default.
            if (int.TryParse(Id, out int newId)) {
                UpdateObject.Profile.Id = newId;
            }

            // Fills one WcfPermission per Permissions enum value, all disallowed. The
            // allowedpermissions setter only changes entries already in this array, so a task
            // missing from it could never be allowed.
            UpdateObject.Profile.Permissions = System.Enum.GetValues(typeof(Permissions)).Cast<Permissions>().Select(p =>
                                               new ToolControlSystem.Wcf.WcfPermission(p, false)).ToArray();
        }

        protected override ConditionLocations AttributeErrorCondition => ConditionLocations.ApiProfileAttribute;
        protected override ConditionLocations RelationshipErrorCondition => ConditionLocations.ApiProfileRelationship;

        public static string GetDocumentation() {
            return FormatDocumentation("The ApiProfile class contain a collection of assigned permissions.  " +
                "This profile can be assigned to a group or employee at a specific location in the system, " +
                "thus defining what activities the employee(s) are allowed to perform at that location.",
                AttributeDefinitions,
                RelationshipDefinitions);
        }

        /// <summary>
        /// The "editable" accessors invert Profile.Protected both ways, so posting editable=false
        /// stores Protected=true and reading it back gives false again.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>() {
            new DynamicPropertyDefinition() {
                Name = "name",
                ValueGetter = item => item.Profile.Name,
                ValueSetter = x => x.Item1.Profile.Name = x.Item2,
                ClassType = "string",
                Optional = false,
                Description = "default/customer-defined name"
            },
            new DynamicPropertyDefinition() {
                Name = "editable",
                ValueGetter = item => !item.Profile.Protected,
                ValueSetter = x => x.Item1.Profile.Protected = !x.Item2,
                ClassType = "boolean",
                ReadAndPostOnly = true,
                Optional = false,
                Description = "TRUE if the profile can be modified; FALSE is the profile is a system default and cannot be edited"
            }
        };

        [Newtonsoft.Json.JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>() {
            new DynamicPropertyDefinition() {
                // The getter returns the int codes of allowed tasks only; disallowed entries are
                // left out rather than sent as false.
                Name = "allowedpermissions",
                ValueGetter = item => item.Profile.Permissions.Where(p => p.Allowed).Select(p => (int)p.Task).ToList(),
                ValueSetter = x => {
                    // Collects the posted relationship ids as ints; for example, data holding ids
                    // 2 and 5 gives the list [2, 5].
                    var permissions = (x.Item2.data as List<dynamic>).Select(p => (int)p.id).ToList();
                    foreach(var permission in x.Item1.Profile.Permissions) {
                        // Every permission is rewritten, not just the posted ones. With [2, 5],
                        // tasks 2 and 5 become allowed and all others disallowed. Repeated ids
                        // change nothing, and ids that match no task are ignored.
                        permission.Allowed = permissions.Contains((int)permission.Task);
                    }

                },
                TypeName = "permissions",
                ClassType = "permissions",
                Optional = true,
                Description = "list of permissions assigned to the profile"
            },
            new DynamicPropertyDefinition() {
                Name = "grantableprofiles",
                ValueGetter = item => item.GrantableProfiles?.Select(gp => gp.TargetProfileId).ToList(),
                ValueSetter = x => {
                    // Replaces the whole grantable list with one granting per posted id, so an
                    // empty data list clears all grants. The granting id is taken from Profile.Id
                    // as it stands when this setter runs. The getter above yields null rather than
                    // an empty list when GrantableProfiles is null.
                    var result = new List<ToolControlSystem.Wcf.WcfProfileGranting>();
                    foreach(var grantableProfile in x.Item2.data) {
                        result.Add(new ToolControlSystem.Wcf.WcfProfileGranting {
                            GrantingProfileId = x.Item1.Profile.Id,
                            TargetProfileId = (int)grantableProfile.id
                        });
                    }
                    x.Item1.GrantableProfiles = result; },
                TypeName = "profiles",
                ClassType = "profiles",
                Optional = true,
                Description = "list of profiles that an employee with this profile are allowed to add for themselves or other employees"
            }
        };
    }
}
