/*
 * Builds the anonymous and dynamic objects that serialize as response documents, with members
 * named data, included, links, meta, attributes and relationships. CreateRootNode combines the
 * page data with pagination links from CreateLinks and counts from CreateMetaNode.
 * CreateRelationship turns one item or a sequence into a data member by passing each element to
 * CreateRelationshipData, which picks the id, attributes and nested relationships by runtime type
 * and can call CreateRelationship again for nested ids. GetQueryValue reads one value from the
 * request's query pairs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using ToolControlService.Web_Service.Models;

namespace ToolControlService.Web_Service
{
    public class JsonHelpers
    {    
        /// <summary>
        /// When included is null the member is left out of the object entirely rather than
        /// serialized as null; an empty list still appears.
        /// </summary>
        public static object CreateRootNode<T>(Uri uri, int offset, int limit, int count, List<T> data, List<IApiModel> included = null)
        {
            var links = CreateLinks(uri, offset, limit, count);
            var meta = CreateMetaNode(offset, limit, count);

            // The cast is needed because the two branches are different anonymous types and the
            // conditional needs one common type.
            return included != null ? (object)new
            {
                data,
                included,
                links,
                meta
            } : new
            {
                data,
                links,
                meta
            };
        }

        /// <summary>
        /// Single-item form of CreateRootNode, with no links or meta; included is left out the same
        /// way when null.
        /// </summary>
        public static object CreateItemNode(object data, List<IApiModel> included = null)
        {
            return included != null ? (object)new
            {
                data,
                included
            } : new
            {
                data,
            };
        }

        /// <summary>
        /// Each link starts from its own Uri parsed from the incoming one's string, with offset and
        /// limit set through SetQueryVal; first always carries offset 0 and the caller's limit.
        /// </summary>
        public static object CreateLinks(Uri uri, int offset, int limit, int count)
        {
            var first = new Uri(uri.ToString()).SetQueryVal(QueryEnum.offset, 0).SetQueryVal(QueryEnum.limit, limit);
            // Built only past the first page; it carries offset - limit, never below 0 (offset 5
            // and limit 10 give 0), otherwise it serializes as null.
            var prev = offset > 0 ? new Uri(uri.ToString()).SetQueryVal(QueryEnum.offset, Math.Max(offset - limit, 0)).SetQueryVal(QueryEnum.limit, limit) : null;
            // Offset of the final page. With limit 10, count 25 gives 20 (25 / 10 * 10), and count
            // 30 gives 20 (30 - 10), so an exact multiple does not point past the data; count 0
            // gives 0. Limit must be nonzero or the modulo throws.
            var last = count % limit == 0 ? Math.Max(count - limit, 0) : (count / limit) * limit;
            // Built only while items follow this page; with offset 10, limit 10 and count 25 it
            // carries offset 20, otherwise it serializes as null.
            var next = offset + limit < count ? new Uri(uri.ToString()).SetQueryVal(QueryEnum.offset, offset + limit).SetQueryVal(QueryEnum.limit, limit) : null;

            return new
            {
                first,
                prev,
                next,
                last = new Uri(uri.ToString()).SetQueryVal(QueryEnum.offset, last).SetQueryVal(QueryEnum.limit, limit),
            };
        }

        /// <summary>
        /// Echoes the paging inputs unchanged so a client can read them without parsing links.
        /// </summary>
        public static object CreateMetaNode(int offset, int limit, int count)
        {
            return new
            {
                offset,
                limit,
                count,
            };
        }

        /// <summary>
        /// A null item and a sequence with no elements both give null, so an empty list shows up as
        /// a null relationship rather than an empty array.
        /// </summary>
        public static ExpandoObject CreateRelationship(object item, string typeName)
        {
            if (item == null)
            {
                return null;
            }

            dynamic link = new ExpandoObject();
            if (item is IEnumerable items)
            {
                // The sequence is enumerated here and again in the Select below. A list of ints 3
                // and 7 with "tools" gives data holding two nodes, type "tools" with id 3 and with
                // id 7.
                if (items.Cast<object>().Count() == 0)
                {
                    return null;
                }
                link.data = items.Cast<object>().Select(i => { return CreateRelationshipData(i, typeName); }).ToList();
            }
            else
            {
                // A single item makes data one object instead of a list.
                link.data = CreateRelationshipData(item, typeName);
            }

            return link;
        }

        /// <summary>
        /// The type member is set before the switch. Null input gives null, so a null element in a
        /// sequence stays null in the list.
        /// </summary>
        private static ExpandoObject CreateRelationshipData(object item, string typeName)
        {
            if (item == null)
            {
                return null;
            }

            dynamic data = new ExpandoObject();
            data.type = typeName;

            switch (item)
            {
                case int value:
                    data.id = value;
                    break;

                // Array Items:
                case ToolControlSystem.Wcf.WcfProfileRelation profile:
                    // The nested profile relationship is built through CreateRelationship, so a
                    // null ProfileID leaves it null.
                    data.id = profile.TargetID;
                    data.relationships = new ExpandoObject();
                    data.relationships.profile = CreateRelationship(profile.ProfileID, "profiles");
                    break;

                case ToolControlSystem.Wcf.WcfMasterToolParentChild masterParentChild:
                    // Every master parent-child node gets id -1. Its identity lives in the parent,
                    // child and location relationships.
                    data.id = -1;
                    data.attributes = new ExpandoObject();
                    data.attributes.minquantity = masterParentChild.MinQuantity;
                    data.attributes.reloadquantity = masterParentChild.ReloadQuantity;
                    data.relationships = new ExpandoObject();
                    data.relationships.parenttool = CreateRelationship(masterParentChild.ParentId, "mastertools");
                    data.relationships.childtool = CreateRelationship(masterParentChild.ChildId, "mastertools");
                    data.relationships.locationgeneric = CreateRelationship(masterParentChild.LocationGenericsId, "locationgenerics");
                    break;

                case ToolControlSystem.Wcf.WcfMasterMaintenance updateMasterSchedule:
                    data.id = updateMasterSchedule.Id;
                    break;

                case ToolControlSystem.Wcf.WcfToolsParentChild parentChild:
                    // The child id serves both as this node's id and as the childtool
                    // relationship.
                    data.id = parentChild.ChildId;
                    data.relationships = new ExpandoObject();
                    data.relationships.parenttool = CreateRelationship(parentChild.ParentId, "tools");
                    data.relationships.childtool = CreateRelationship(parentChild.ChildId, "tools");
                    data.relationships.locationgeneric = CreateRelationship(parentChild.LocationGenericsId, "locationgenerics");

                    break;

                // Data Nodes:
                case ToolControlSystem.Wcf.WcfIssuedTool issuedTool:
                    // Data nodes delegate to their Api model class and copy its Id, Attributes and
                    // Relationships onto the node.
                    ApiIssuedToolInstance issuedToolData = new ApiIssuedToolInstance(issuedTool);
                    data.id = issuedToolData.Id;
                    data.attributes = issuedToolData.Attributes;
                    data.relationships = issuedToolData.Relationships;
                    break;

                case ToolControlSystem.Wcf.WcfToolStatus toolStatus:
                    ApiToolStatusInstance statusData = new ApiToolStatusInstance(toolStatus);
                    data.id = statusData.Id;
                    data.attributes = statusData.Attributes;
                    data.relationships = statusData.Relationships;
                    break;

                case ToolControlSystem.Wcf.WcfTemplateGenericJunction genericJunction:
                    ApiTemplateGeneric genericJunctionData = new ApiTemplateGeneric(genericJunction);
                    data.id = genericJunctionData.Id;
                    data.attributes = genericJunctionData.Attributes;
                    data.relationships = genericJunctionData.Relationships;
                    break;

                case ToolControlSystem.Wcf.WcfToolMaintenance toolSchedule:
                    ApiToolMaintenanceInstance scheduleData = new ApiToolMaintenanceInstance(toolSchedule);
                    data.id = scheduleData.Id;
                    data.attributes = scheduleData.Attributes;
                    data.relationships = scheduleData.Relationships;
                    break;

                default:
                    // Any runtime type without a case above ends up here, and the message holds
                    // that type's full name.
                    throw new NotImplementedException($"{item.GetType().ToString()}");
            }

            return data;
        }

        /// <summary>
        /// Spaces in targetKey become underscores and keys match ignoring case, so "tool id" finds
        /// "Tool_ID". When a key repeats, the last pair wins. A null or empty key, no match (the
        /// default pair has a null Value) or an empty value all return null.
        /// </summary>
        public static string GetQueryValue(IEnumerable<KeyValuePair<string, string>> queryPairs, string targetKey)
        {
            if (!string.IsNullOrEmpty(targetKey))
            {
                var returnVal = queryPairs.LastOrDefault(x => x.Key.Equals(targetKey.Replace(' ', '_'), StringComparison.OrdinalIgnoreCase)).Value;

                if (!string.IsNullOrEmpty(returnVal))
                {
                    return returnVal;
                }
            }
            return null;
        }
    }
}
