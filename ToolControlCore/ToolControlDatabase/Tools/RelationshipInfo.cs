/*
 * Data objects that pair a tool, a master tool or a master maintenance with the flags or ids of
 * what refers to it, and paged getters that fill them. Each getter hands its base class a SELECT
 * whose extra columns come from subqueries, then turns every row into one object in Read. For
 * tools and master tools the id lists are not in the SELECT: Complete fills them afterwards with
 * one query per item, so they stay null until then. The FilterBy methods pass pairs of a condition
 * and a value to PageWhere, which also returns the total count.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlDatabase.DataObjects;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.DataObjects
{
    /// <summary>
    /// A tool with what refers to it: whether it is issued, has statuses or maintenances, the kit
    /// tool it is in (Parent) and the tools in it (Children).
    /// </summary>
    public class ToolWithRelationshipInfo
    {
        public ToolWithRelationshipInfo(WcfTool tool, bool isIssued, bool hasStatus, bool hasMaintenances, int? parent, int[] children)
        {
            Tool = tool;
            IsIssued = isIssued;
            HasStatus = hasStatus;
            HasMaintenances = hasMaintenances;
            Parent = parent;
            Children = children;
        }

        public WcfTool Tool { get; set; }
        public bool IsIssued { get; set; }
        public bool HasStatus { get; set; }
        public bool HasMaintenances { get; set; }
        /// <summary>
        /// Parent holds a ParentID from ToolsParentChild naming this tool as a child, or null when
        /// there is none.
        /// </summary>
        public int? Parent { get; set; }
        public int[] Children { get; set; }
    }

    /// <summary>
    /// A master tool with the ids of its maintenance schedules, of the master tools whose kit
    /// templates hold it (KitParents) and of those its own kit template holds (KitTemplate).
    /// </summary>
    public class MasterToolWithRelationshipInfo
    {
        public MasterToolWithRelationshipInfo(WcfMasterTool masterTool, int[] masterMaintenances, int[] kitParents, int[] kitTemplate)
        {
            MasterTool = masterTool;
            MasterMaintenances = masterMaintenances;
            KitParents = kitParents;
            KitTemplate = kitTemplate;
        }

        public WcfMasterTool MasterTool { get; set; }
        /// <summary>
        /// These three arrays are null from Read until the getter's Complete fills them.
        /// </summary>
        public int[] MasterMaintenances { get; set; }
        public int[] KitParents { get; set; }
        public int[] KitTemplate { get; set; }
    }

    /// <summary>
    /// A master maintenance and whether tools have maintenances of it.
    /// </summary>
    public class MasterMaintenanceWithRelationshipInfo
    {
        public MasterMaintenanceWithRelationshipInfo(WcfMasterMaintenance masterMaintenance, bool hasMaintenances)
        {
            MasterMaintenance = masterMaintenance;
            HasMaintenances = hasMaintenances;
        }

        public WcfMasterMaintenance MasterMaintenance { get; set; }
        public bool HasMaintenances { get; set; }
    }
}

namespace ToolControlDatabase.Getters
{
    /// <summary>
    /// Reads a page of tools with their tag, their issue, status and maintenance flags, and their
    /// kit parent and children.
    /// </summary>
    public class ToolWithRelationshipInfoGetter : AbstractPagedGetter<ToolWithRelationshipInfo>
    {
        public ToolWithRelationshipInfoGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        /// <summary>
        /// Tag is the tag with the lowest Tags.ID. Each R_ flag is 1 when at least one referring
        /// row exists and 0 otherwise, and R_Parent is NULL when the tool is no kit child.
        /// </summary>
        protected override string SelectSql =>
            "SELECT t.*, (SELECT TOP 1 g.Tag FROM Tags AS g WHERE g.ToolID = t.ID ORDER BY g.ID) AS Tag, "
            + "CASE WHEN EXISTS (SELECT 1 FROM IssuedTools WHERE ToolID = t.ID) THEN 1 ELSE 0 END AS R_IsIssued, "
            + "CASE WHEN EXISTS (SELECT 1 FROM ToolStatus WHERE ToolID = t.ID) THEN 1 ELSE 0 END AS R_HasStatus, "
            + "CASE WHEN EXISTS (SELECT 1 FROM ToolMaintenance WHERE ToolID = t.ID) THEN 1 ELSE 0 END AS R_HasMaintenances, "
            + "(SELECT TOP 1 ParentID FROM ToolsParentChild WHERE ChildID = t.ID) AS R_Parent FROM Tools AS t";

        protected override string PrimaryKeyColumn => "t.ID";

        protected override string ColumnPrefix => "t.";

        protected override string DefaultOrderBy => "t.ID";

        /// <summary>
        /// Fill maps the t.* columns onto a fresh WcfTool, and the 1/0 flags convert to bool.
        /// Children is left null for Complete.
        /// </summary>
        protected override ToolWithRelationshipInfo Read(DbDataReader reader) => new ToolWithRelationshipInfo(Fill(new WcfTool(0), reader),
            Convert.ToBoolean(reader["R_IsIssued"]), Convert.ToBoolean(reader["R_HasStatus"]), Convert.ToBoolean(reader["R_HasMaintenances"]),
            (int?)DbRows.FromDbValue(reader["R_Parent"], typeof(int?)), null);

        protected override List<ToolWithRelationshipInfo> Complete(List<ToolWithRelationshipInfo> items)
        {
            foreach (var item in items)
            {
                // Each tool on the page costs one more query. The children come sorted ascending,
                // and a tool with none gets an empty array.
                item.Children = DbRows.Values<int>(mDbConnection, "SELECT ChildID FROM ToolsParentChild WHERE ParentID = @id ORDER BY ChildID", "@id", item.Tool.ID).ToArray();
            }
            return items;
        }

        /// <summary>
        /// A page of the tools at or below the home location (all when null) matching every
        /// value given.
        /// </summary>
        public List<ToolWithRelationshipInfo> FilterBy(int offset, int limit, out int count, string customerId, string serialNumber, string user01,
            string user02, string tag, int? colorTag, int? homeLocationId) =>
            PageWhere(offset, limit, out count, ("t.CustomerID = @value", customerId), ("t.SerialNumber = @value", serialNumber), ("t.User01 = @value", user01),
                ("t.User02 = @value", user02), ("EXISTS (SELECT 1 FROM Tags WHERE Tags.ToolID = t.ID AND Tags.Tag = @value)", tag), ("t.ColorTag = @value", colorTag),
                ("t.HomeLocationID IN (SELECT Descendant FROM LocationsClosure WHERE Ancestor = @value)", homeLocationId));
    }

    /// <summary>
    /// Reads a page of master tools with their tag, their maintenance schedules and their kit
    /// parents and children.
    /// </summary>
    public class MasterToolWithRelationshipInfoGetter : AbstractPagedGetter<MasterToolWithRelationshipInfo>
    {
        /// <summary>
        /// The user-defined field values are not part of this view; the cache of the callers'
        /// form is not needed.
        /// </summary>
        public MasterToolWithRelationshipInfoGetter(DbConnection dbConnection, IUserDefinedFieldCacheProvider udfCache) : base(dbConnection)
        {
        }

        /// <summary>
        /// Only the tag with the lowest Tags.ID is shown.
        /// </summary>
        protected override string SelectSql =>
            "SELECT mt.*, (SELECT TOP 1 g.Tag FROM Tags AS g WHERE g.MasterToolID = mt.ID ORDER BY g.ID) AS Tag FROM MasterTools AS mt";

        protected override string PrimaryKeyColumn => "mt.ID";

        protected override string ColumnPrefix => "mt.";

        protected override string DefaultOrderBy => "mt.ID";

        protected override MasterToolWithRelationshipInfo Read(DbDataReader reader) =>
            new MasterToolWithRelationshipInfo(DbRows.Map<WcfMasterTool>(reader), null, null, null);

        protected override List<MasterToolWithRelationshipInfo> Complete(List<MasterToolWithRelationshipInfo> items)
        {
            foreach (var item in items)
            {
                int id = item.MasterTool.Id;
                // Each master tool costs three more queries: its maintenance schedule ids, its kit
                // parents and its kit children.
                item.MasterMaintenances = DbRows.Values<int>(mDbConnection, "SELECT ID FROM MasterMaintenance WHERE MasterToolID = @id ORDER BY ID", "@id", id).ToArray();
                // DISTINCT gives each id once even when several template rows pair the same parent
                // and child, for example at different locations.
                item.KitParents = DbRows.Values<int>(mDbConnection, "SELECT DISTINCT ParentID FROM MasterToolsParentChild WHERE ChildID = @id ORDER BY ParentID", "@id", id).ToArray();
                item.KitTemplate = DbRows.Values<int>(mDbConnection, "SELECT DISTINCT ChildID FROM MasterToolsParentChild WHERE ParentID = @id ORDER BY ChildID", "@id", id).ToArray();
            }
            return items;
        }

        /// <summary>
        /// A page of the master tools that are (or with deactivated, are not) active, matching
        /// every other value given.
        /// </summary>
        public List<MasterToolWithRelationshipInfo> FilterBy(int offset, int limit, out int count, bool deactivated, string partNumber, int? issueBehavior,
            int? returnVerify, int? issueVerify, string tag) =>
            PageWhere(offset, limit, out count, ("mt.Deactivated = @value", deactivated), ("mt.PartNumber = @value", partNumber), ("mt.IssueBehavior = @value", issueBehavior),
                ("mt.ReturnVerify = @value", returnVerify), ("mt.IssueVerify = @value", issueVerify),
                ("EXISTS (SELECT 1 FROM Tags WHERE Tags.MasterToolID = mt.ID AND Tags.Tag = @value)", tag));
    }

    /// <summary>
    /// Reads a page of master maintenances, each with a flag telling whether any tool maintenance
    /// refers to it. Without a Complete override the single SELECT yields everything.
    /// </summary>
    public class MasterMaintenanceWithRelationshipInfoGetter : AbstractPagedGetter<MasterMaintenanceWithRelationshipInfo>
    {
        public MasterMaintenanceWithRelationshipInfoGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        /// <summary>
        /// R_HasMaintenances is 1 when at least one ToolMaintenance row names this master
        /// maintenance.
        /// </summary>
        protected override string SelectSql =>
            "SELECT mm.*, CASE WHEN EXISTS (SELECT 1 FROM ToolMaintenance WHERE MasterMaintenanceID = mm.ID) THEN 1 ELSE 0 END AS R_HasMaintenances FROM MasterMaintenance AS mm";

        protected override string PrimaryKeyColumn => "mm.ID";

        protected override string DefaultOrderBy => "mm.ID";

        protected override MasterMaintenanceWithRelationshipInfo Read(DbDataReader reader) =>
            new MasterMaintenanceWithRelationshipInfo(DbRows.Map<WcfMasterMaintenance>(reader), Convert.ToBoolean(reader["R_HasMaintenances"]));
    }
}
