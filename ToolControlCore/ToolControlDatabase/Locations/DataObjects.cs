using System;
using System.Collections.Generic;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.DataObjects
{
    /// <summary>
    /// A location with its place in the tree and the profiles employees and groups hold there
    /// (TargetID the employee or group).
    /// </summary>
    public class LocationWithRelationshipInfo
    {
        public LocationWithRelationshipInfo(WcfLocation location, int? parentId, List<int> childIds,
            List<WcfProfileRelation> employeeProfiles, List<WcfProfileRelation> groupProfiles)
        {
            Location = location;
            ParentId = parentId;
            ChildIds = childIds;
            EmployeeProfiles = employeeProfiles;
            GroupProfiles = groupProfiles;
        }

        public WcfLocation Location { get; set; }
        public int? ParentId { get; set; }
        public List<int> ChildIds { get; set; }
        public List<WcfProfileRelation> EmployeeProfiles { get; set; }
        public List<WcfProfileRelation> GroupProfiles { get; set; }
    }

    /// <summary>
    /// One generic location a location template offers.
    /// </summary>
    [Serializable]
    public class LocationTemplateItem
    {
        public int TemplateId { get; set; }
        public int GenericId { get; set; }
        public bool WorkOrderEnabled { get; set; }
    }

    /// <summary>
    /// A pallet kept at a location.
    /// </summary>
    [Serializable]
    public class Pallet
    {
        public int Id { get; set; }
        public int LocationId { get; set; }
        public string Name { get; set; }
    }
}
