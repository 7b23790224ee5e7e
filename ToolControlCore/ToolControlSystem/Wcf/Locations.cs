using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    [Serializable]
    [DataContract]
    public class WcfLocation
    {
        public WcfLocation(LocationTypes locationType)
        {
            LocationType = locationType;
        }

        [DataMember] public int Id { get; set; }
        [DataMember] public LocationTypes LocationType { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string CustomerId { get; set; }
        [DataMember] public string Tag { get; set; }
        [DataMember] public string Notes { get; set; }
        [DataMember] public bool Deactivated { get; set; }
        [DataMember] public int? TemplateId { get; set; }
        /// <summary>
        /// Employee to contact about this location (shown on kiosks).
        /// </summary>
        [DataMember] public int? ContactId { get; set; }

        /// <summary>
        /// The name, followed by the customer's own id when one is set.
        /// </summary>
        public string DisplayName => string.IsNullOrEmpty(CustomerId) ? Name : $"{Name} ({CustomerId})";
    }

    /// <summary>
    /// A location with its place in the tree. OperateOnSubLocationsOnly applies the change (such as
    /// deactivation) below the location and leaves the location itself as stored.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfLocationUpdate
    {
        [DataMember] public WcfLocation Location { get; set; }
        [DataMember] public int? ParentId { get; set; }
        [DataMember] public List<int> LocationFavoriteIds { get; set; }
        [DataMember] public bool OperateOnSubLocationsOnly { get; set; }
        [DataMember] public bool DeactivateToolsOfDeactivatedDevice { get; set; }
    }

    /// <summary>
    /// A generic (template) location such as a process step or a kit position.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfLocationGeneric
    {
        public WcfLocationGeneric(int id, string name, LocationGenericTypes types)
        {
            Id = id;
            Name = name;
            Types = types;
        }

        [DataMember] public int Id { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public LocationGenericTypes Types { get; set; }
        [DataMember] public bool Deactivated { get; set; }
    }

    /// <summary>
    /// One row of the location tree's closure: DescendantId lies Depth levels below AncestorId.
    /// </summary>
    [Serializable]
    [DataContract]
    [KnownType(typeof(WcfLocationTreeLink))]
    public class WcfLocationClosure
    {
        [DataMember] public int AncestorId { get; set; }
        [DataMember] public int DescendantId { get; set; }
        [DataMember] public int Depth { get; set; }
    }

    /// <summary>
    /// A closure row as stored in the location tree table.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfLocationTreeLink : WcfLocationClosure
    {
    }

    /// <summary>
    /// A pair of ids, such as a location and one of its contacts or favourites.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfIdRelation
    {
        [DataMember] public int Id1 { get; set; }
        [DataMember] public int Id2 { get; set; }
    }

    [Serializable]
    [DataContract]
    public class WcfTemplateGenericJunction
    {
        public WcfTemplateGenericJunction(int genericId, bool workOrderEnabled)
        {
            GenericId = genericId;
            WorkOrderEnabled = workOrderEnabled;
        }

        [DataMember] public int GenericId { get; set; }
        [DataMember] public bool WorkOrderEnabled { get; set; }
    }

    /// <summary>
    /// A work location template: the generic locations a location built from it offers.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfTemplateUpdate
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public WcfTemplateGenericJunction[] Generics { get; set; }
        [DataMember] public bool Delete { get; set; }
    }

    [Serializable]
    [DataContract]
    public class WcfLocalFileServer
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public string ServerPath { get; set; }
        [DataMember] public string Notes { get; set; }
        [DataMember] public bool Delete { get; set; }
    }
}
