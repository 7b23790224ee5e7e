/*
 * Wraps a WcfLocationGeneric as an API model whose type string is "locationgenerics" and whose id
 * is the wrapped item's Id as text. Its attributes come from one static list: two fixed entries,
 * deactivated and name, followed by one boolean entry for each location generic type flag, built
 * when the class is initialized. The constructor, the overrides and GetDocumentation all use these
 * same static lists, so every instance and the documentation describe one shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Models
{
    ///<summary>
    ///The <c>ApiLocationGeneric</c> class defines a generic location.  This could be part of a
    ///location template or child tool location in a kit.
    ///</summary>
    public class ApiLocationGeneric : AbstractApiModel<WcfLocationGeneric>
    {
        public const string typeName = "locationgenerics";

        public ApiLocationGeneric(WcfLocationGeneric loc)
         : base(loc, AttributeDefinitions, RelationshipDefinitions)
        {
            Type = typeName;
            Id = loc.Id.ToString();
        }

        protected override List<DynamicPropertyDefinition> GetAttributeDefinitions()
        {
            return AttributeDefinitions;
        }
        
        /// <summary>
        /// Builds one property for each flag visited by LocationGenericTypesHelper.IterateAllFlags,
        /// in visit order. The name is the flag's text lowercased plus "supported", so a flag
        /// printing as "Abc" gives "abcsupported". Its getter reports whether item.Types has that
        /// flag set.
        /// </summary>
        private static List<DynamicPropertyDefinition> GetSupportedTypeProperties() {
            List<DynamicPropertyDefinition> properties = new List<DynamicPropertyDefinition>();
            LocationGenericTypesHelper.IterateAllFlags(type => {
                properties.Add(new DynamicPropertyDefinition() {
                    Name = type.ToString().ToLower() + "supported",
                    ValueGetter = item => item.Types.HasFlag(type),
                    ClassType = "boolean",
                    Optional = false,
                    Description = "TRUE if this location generic is supported by this type"
                });
            });
            return properties;
        }

        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions()
        {
            return RelationshipDefinitions;
        }
        public static string GetDocumentation()
        {
            return FormatDocumentation("The ApiLocationGeneric class defines a generic location.  This could be part of a location template or child tool location in a kit.", AttributeDefinitions, RelationshipDefinitions);
        }

        /// <summary>
        /// Built once, when the class is first used. Any change to this list is seen by every
        /// instance and by GetDocumentation.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>() {
            new DynamicPropertyDefinition() {
                Name = "deactivated",
                ValueGetter = item => item.Deactivated,
                ClassType = "boolean",
                Optional = false,
                Description = "TRUE if the generic location has been removed from use; it is retained for eventlog historical purposes"
            },
            new DynamicPropertyDefinition() {
                Name = "name",
                ValueGetter = item => item.Name,
                ClassType = "string",
                Optional = false,
                Description = "customer-defined name"
            }
        }.Concat(GetSupportedTypeProperties()).ToList();

        /// <summary>
        /// Empty, so this model exposes no relationships.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>() {
        };
    }
}
