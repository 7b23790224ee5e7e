/*
 * Maps an item of type T to and from a resource object with type, id, attributes and relationships
 * members, and back again. The constructor reads the item through DynamicPropertyDefinition
 * getters into two ExpandoObjects. Incoming JSON lands in the Attributes and Relationships setters
 * instead, and UpdateObject or AssignAttributes/AssignRelationships push those values into a T
 * through each definition's setter. GetPatchPermissions works out which permissions a change
 * needs, and FormatDocumentation renders the definitions as HTML. Subclasses must override the
 * virtual members that throw NotImplementedException before the assignment paths can run.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlService.Web_Service.Models
{
   public abstract class AbstractApiModel<T> : IApiModel
    {
        /// <summary>
        /// Each exception raised while assigning properties is recorded here before it is thrown,
        /// so the caller can still read it after catching; JsonIgnore keeps it out of the output.
        /// </summary>
        [JsonIgnore]
        public List<ToolControlException> Exceptions { get; } = new List<ToolControlException>();
        protected AbstractApiModel() { }
        /// <summary>
        /// Only non-null getter results are stored, so a property whose value is null is absent
        /// from the output rather than written as null. A duplicate definition name makes the
        /// ExpandoObject's Add throw.
        /// </summary>
        protected AbstractApiModel(T item, List<DynamicPropertyDefinition> attributeDefinitions, List<DynamicPropertyDefinition> relationshipDefinitions)
        {
            // Setting the backing object here means the lazy getter of UpdateObject will not build
            // a fresh one.
            UpdateObject = item;

            mAttributes = new ExpandoObject();
            attributeDefinitions.ForEach(attribDef =>
            {
                var val = attribDef.ValueGetter(item);
                if (val != null)
                {
                    AttributeDictionary.Add(attribDef.Name, val);
                }
            });

            mRelationships = new ExpandoObject();
            relationshipDefinitions.ForEach(relDef =>
            {
                var val = relDef.ValueGetter(item);
                if (val != null)
                {
                    // A relationship is stored only if CreateRelationship returns something
                    // non-null for the value and its type name.
                    var relationshipValue = JsonHelpers.CreateRelationship(val, relDef.TypeNameGetter(item));
                    if (relationshipValue != null)
                    {
                        RelationshipDictionary.Add(relDef.Name, relationshipValue);
                    }
                }
            });

            // With no relationships the field is nulled so NullValueHandling.Ignore drops the
            // whole member. Attributes are not treated this way, so an item with no non-null
            // attributes still emits an empty attributes object.
            if (RelationshipDictionary.Count == 0)
            {
                mRelationships = null;
            }
        }

        T mUpdateObject;
        [JsonIgnore]
        public T UpdateObject
        {
            get
            {
                // Lazy build for incoming requests: CreateNewUpdateObject must set mUpdateObject,
                // then attributes and relationships are applied with isPost true so
                // ReadAndPostOnly properties are accepted. Any assignment failure propagates out
                // of this getter.
                if (mUpdateObject == null)
                {
                    CreateNewUpdateObject();
                    AssignAttributes(mUpdateObject, true);
                    AssignRelationships(mUpdateObject, true);
                }
                return mUpdateObject;
            }
            set
            {
                mUpdateObject = value;
            }
        }

        /// <summary>
        /// These are passed as arguments in AssignAttributes and AssignRelationships. Arguments are
        /// evaluated before the call, so the base versions throw even when there is nothing to
        /// assign.
        /// </summary>
        protected virtual ConditionLocations AttributeErrorCondition => throw new NotImplementedException();
        protected virtual ConditionLocations RelationshipErrorCondition => throw new NotImplementedException();

        [JsonRequired]
        [JsonProperty("type")]
        public string Type { get; protected set; }


        [JsonRequired]
        [JsonProperty("id")]
        public string Id { get; protected set; }

        protected ExpandoObject mAttributes;
        [JsonProperty("attributes", NullValueHandling = NullValueHandling.Ignore)]
        public object Attributes
        {
            get
            {
                return mAttributes;
            }
            set
            {
                // Round-tripping through JSON turns whatever object the deserializer supplied into
                // an ExpandoObject, with nested objects converted by ExpandoObjectConverter. A
                // null value serializes to "null" and comes back as null.
                mAttributes = JsonConvert.DeserializeObject<ExpandoObject>(JsonConvert.SerializeObject(value), new ExpandoObjectConverter());
            }
        }

        /// <summary>
        /// Same object as Attributes seen as a dictionary, so edits here change the serialized
        /// attributes; it is null whenever mAttributes is null.
        /// </summary>
        [JsonIgnore]
        public IDictionary<string,object> AttributeDictionary
        {
            get
            {
                return mAttributes;
            }
        }

        protected virtual List<DynamicPropertyDefinition> GetAttributeDefinitions()
        {
            throw new NotImplementedException();
        }


        protected ExpandoObject mRelationships;
        [JsonProperty("relationships", NullValueHandling = NullValueHandling.Ignore)]
        public dynamic Relationships
        {
            get
            {
                return mRelationships;
            }
            set
            {
                //First serialize object to string, that way the type to try and serialize to can be known.
                var serializedRelationShips = JsonConvert.SerializeObject(value);
                // Assigning null here leaves mRelationships null, which AssignRelationships treats
                // as nothing to assign.
                mRelationships = JsonConvert.DeserializeObject<ExpandoObject>(serializedRelationShips, new ExpandoObjectConverter());
            }
        }

        [JsonIgnore]
        public IDictionary<string, object> RelationshipDictionary
        {
            get
            {
                return mRelationships;
            }
        }

        protected virtual List<DynamicPropertyDefinition> GetRelationshipDefinitions()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Exposes only the name side of the relationship definitions; it depends on the subclass
        /// override of GetRelationshipDefinitions.
        /// </summary>
        public List<IDynamicPropertyDefinition_Name> GetRelationshipDefinitions_Name()
        {
            return GetRelationshipDefinitions().Cast<IDynamicPropertyDefinition_Name>().ToList();
        }

        /// <summary>
        /// Describes one exposed property. ValueGetter reads it from an item, ValueSetter writes an
        /// incoming value, and a missing setter makes the property read-only both for assignment
        /// and in the documentation.
        /// </summary>
        public class DynamicPropertyDefinition : IDynamicPropertyDefinition_Name, IApiVariableDocumentation
        {
            public Func<T, object> ValueGetter;
            /// <summary>
            /// The setter receives the target item and the raw dynamic value together as one tuple.
            /// </summary>
            public Action<(T item, dynamic value)> ValueSetter;
            public string Name { get; set; }
            public Permissions? PatchPermission { get; set; }
            /// <summary>
            /// Write-only shortcut: the given string is captured in a getter that ignores the item.
            /// A later TypeName or TypeNameGetter assignment replaces it.
            /// </summary>
            public string TypeName
            {
                set
                {
                    TypeNameGetter = _ => value;
                }
            }

            public Func<T, string> TypeNameGetter { get; set; }
            public string ClassType { get; set; }
            public bool Optional { get; set; }
            /// <summary>
            /// Such a property may be set only when assignment runs with isPost true; otherwise it
            /// is rejected as not supported.
            /// </summary>
            public bool ReadAndPostOnly { get; set; }
            public bool ReadOnly
            {
                get
                {
                    return ValueSetter == null;
                }
            }
            public string Description { get; set; }
            public bool IncludeSupported { get; set; } = true; //Default to show it is supported unless specified.
        }

        /// <summary>
        /// A handler returns true when it has fully dealt with the property, so the normal
        /// definition lookup is skipped.
        /// </summary>
        protected delegate bool AssignDynamicPropertySpecial(dynamic attribute, T assignee);

        protected virtual void CreateNewUpdateObject()
        {
            throw new NotImplementedException();
        }

        public void AssignAttributes(T assignee, bool isPost = false)
        {
            // Attributes go through AssignAttributeSpecial first; relationships below are passed
            // no special handler.
            AssignDynamicProperties(assignee, Attributes, GetAttributeDefinitions(), AttributeErrorCondition, AssignAttributeSpecial, isPost);
        }

        protected virtual bool AssignAttributeSpecial(dynamic attribute, T assignee)
        {
            return false;
        }

        public void AssignRelationships(T assignee, bool isPost = false)
        {
            AssignDynamicProperties(assignee, Relationships, GetRelationshipDefinitions(), RelationshipErrorCondition, isPost: isPost);
        }

        /// <summary>
        /// Walks each key/value pair of the expando and applies it through the matching
        /// definition's setter. Names are matched exactly, so case differences count as unknown.
        /// The first bad property throws and stops the loop, while earlier properties stay applied.
        /// For example, with {a, b, c} where b has no setter, a is set and c is never reached.
        /// </summary>
        private void AssignDynamicProperties(T assignee, dynamic dynamicProperties, List<DynamicPropertyDefinition> propertyDefinitions, ConditionLocations errorLocation, AssignDynamicPropertySpecial specialHandler = null, bool isPost = false)
        {
            if (dynamicProperties == null) return;
            foreach (dynamic dynProp in dynamicProperties)
            {
                // With no handler this is null, and null == true is false, so the property falls
                // through to normal handling.
                dynamic specialHandled = specialHandler?.Invoke(dynProp, assignee);
                if (specialHandled == true) continue;

                var definition = propertyDefinitions.FirstOrDefault(def => def.Name == dynProp.Key);
                if (definition == null)
                {
                    // nameof(assignee) puts the literal text "assignee" into the message, not the
                    // type name.
                    var exception = new ToolControlException(new ConditionInfo(ConditionCodes.NotImplemented, errorLocation, $"Not implemented {nameof(assignee)} property: {dynProp.Key}"), null);
                    Exceptions.Add(exception);
                    throw exception;
                }

                if (definition.ValueSetter == null || (!isPost && definition.ReadAndPostOnly))
                {
                    var exception = new ToolControlException(new ConditionInfo(ConditionCodes.NotSupported, errorLocation, $"Unsupported property for modification: {dynProp.Key}"), null);
                    Exceptions.Add(exception);
                    throw exception;
                }

                definition.ValueSetter((assignee, dynProp.Value));
            }
        }

        /// <summary>
        /// Attributes add a permission only when their value differs from the old item's. The
        /// comparison is done on ToString output, so an incoming 5 and a stored 5 both become "5"
        /// and count as unchanged, and null against null is also unchanged. Relationships add
        /// theirs whenever they are present. Keys without a definition or setter are skipped
        /// silently. Each permission appears once, in first-seen order.
        /// </summary>
        public List<ToolControlSystem.Enums.Permissions> GetPatchPermissions(T oldItem, List<DynamicPropertyDefinition> attributeDefinitions, List<DynamicPropertyDefinition> relationshipDefinitions)
        {
            var permissions = new List<ToolControlSystem.Enums.Permissions>();
            if (AttributeDictionary != null)
            {
                foreach (var attribute in AttributeDictionary)
                {
                    var definition = attributeDefinitions.FirstOrDefault(def => def.Name == attribute.Key);
                    if (definition != null && definition.ValueSetter != null)
                    {
                        if (!string.Equals(attribute.Value?.ToString(), definition.ValueGetter(oldItem)?.ToString()))
                        {
                            if (!definition.PatchPermission.HasValue)
                            {
                                // A changed writable property with no PatchPermission fails the
                                // whole check instead of being allowed without one.
                                throw new ToolControlException(new ConditionInfo(ConditionCodes.ConfigurationError, ConditionLocations.Attribute_Permission, $"No permission was associated with property: {attribute.Key}"), null);
                            }

                            if (!permissions.Contains(definition.PatchPermission.Value))
                            {
                                permissions.Add(definition.PatchPermission.Value);
                            }
                        }
                    }
                }
            }

            if (RelationshipDictionary != null)
            {
                foreach (var relationship in RelationshipDictionary)
                {
                    var definition = relationshipDefinitions.FirstOrDefault(def => def.Name == relationship.Key);
                    // No old-versus-new comparison is made for relationships, so any writable
                    // relationship sent in the request requires its permission.
                    if (definition != null && definition.ValueSetter != null)
                    {
                        if (!definition.PatchPermission.HasValue)
                        {
                            throw new ToolControlException(new ConditionInfo(ConditionCodes.ConfigurationError, ConditionLocations.Attribute_Permission, $"No permission was associated with property: {relationship.Key}"), null);
                        }

                        if (!permissions.Contains(definition.PatchPermission.Value))
                        {
                            permissions.Add(definition.PatchPermission.Value);
                        }
                    }
                }
            }

            return permissions;
        }

        protected static string FormatDocumentation(string description, List<DynamicPropertyDefinition> attributes, List<DynamicPropertyDefinition> relationships)
        {
            // Converts the typed definition lists to the documentation interface and delegates to
            // the overload below.
            return FormatDocumentation(description, attributes.Cast<IApiVariableDocumentation>().ToList(), relationships.Cast<IApiVariableDocumentation>().ToList());
        }

        /// <summary>
        /// Produces an HTML fragment: the description paragraph, then an Attributes and a
        /// Relationships list, each left out when empty. Labels are chosen in order read-only,
        /// read-and-post, optional, otherwise required. A property that is both read-only and
        /// optional is therefore shown only as read-only.
        /// </summary>
        protected static string FormatDocumentation(string description, List<IApiVariableDocumentation> attributes, List<IApiVariableDocumentation> relationships)
        {
            var sb = new StringBuilder();

            sb.Append("<p>" + description + "</p>");

            //Write up attributes
            if (attributes.Count > 0)
            {
                sb.Append("<h3>Attributes</h3>");
                sb.Append("<ul>");
                foreach (var attribute in attributes)
                {
                    if (attribute.ReadOnly)
                    {
                        sb.Append("<li>" + attribute.Name + " (" + attribute.ClassType + "-Read Only): " + attribute.Description + "</li>");
                    }
                    else if (attribute.ReadAndPostOnly)
                    {
                        sb.Append("<li>" + attribute.Name + " (" + attribute.ClassType + "-Read and Post): " + attribute.Description + "</li>");
                    }
                    else if (attribute.Optional)
                    {
                        sb.Append("<li>" + attribute.Name + " (" + attribute.ClassType + "-Optional): " + attribute.Description + "</li>");
                    }
                    else
                    {
                        // Required properties get a bold name, e.g. Name "serial" with ClassType
                        // "string" gives "<li><b>serial</b> (string): " followed by the
                        // description.
                        sb.Append("<li><b>" + attribute.Name + "</b> (" + attribute.ClassType + "): " + attribute.Description + "</li>");
                    }
                }
                sb.Append("</ul>");
            }

            //Write up relationships
            if (relationships.Count > 0)
            {
                sb.Append("<h3>Relationships</h3>");
                sb.Append("<ul>");
                foreach (var relationship in relationships)
                {
                    if (relationship.ReadOnly)
                    {
                        sb.Append("<li>" + relationship.Name + " (" + relationship.ClassType + "-Read Only): " + relationship.Description + "</li>");
                    }
                    else if (relationship.ReadAndPostOnly)
                    {
                        sb.Append("<li>" + relationship.Name + " (" + relationship.ClassType + "-Read and Post): " + relationship.Description + "</li>");
                    }
                    else if (relationship.Optional)
                    {
                        sb.Append("<li>" + relationship.Name + " (" + relationship.ClassType + "-Optional): " + relationship.Description + "</li>");
                    }
                    else
                    {
                        // Required relationships are bolded the same way as required attributes,
                        // so both lists read alike.
                        sb.Append("<li><b>" + relationship.Name + "</b> (" + relationship.ClassType + "): " + relationship.Description + "</li>");
                    }
                }
                sb.Append("</ul>");
            }

            return sb.ToString();
        }

    }
}
