using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// Writes tool rows with their tags. The tables here carry no version stamps, so the
    /// readOnlyDespiteVersionStamp flag of the callers' form changes nothing.
    /// </summary>
    public class ToolsDb
    {
        private readonly DbConnection mDbConnection;
        private readonly TagDb mTags;

        public ToolsDb(DbConnection dbConnection, bool readOnlyDespiteVersionStamp)
        {
            mDbConnection = dbConnection;
            mTags = new TagDb(dbConnection);
        }

        /// <summary>
        /// Inserts the tool and sets its new id.
        /// </summary>
        public int Add(WcfTool tool)
        {
            tool.ID = DbRows.Insert(mDbConnection, "Tools", tool, "ID", nameof(WcfTool.Tag));
            mTags.SetForTool(tool.ID, tool.Tag);
            return tool.ID;
        }

        public void Update(WcfTool tool)
        {
            DbRows.Update(mDbConnection, "Tools", tool, "ID", nameof(WcfTool.Tag));
            mTags.SetForTool(tool.ID, tool.Tag);
        }
    }

    /// <summary>
    /// Where each tool is issued (IssuedTools, one row per tool).
    /// </summary>
    public class IssuedToolDb
    {
        private readonly DbConnection mDbConnection;

        public IssuedToolDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        public WcfIssuedTool GetById(int toolId) => DbRows.Query<WcfIssuedTool>(mDbConnection, "SELECT * FROM IssuedTools WHERE ToolID = @tool", "@tool", toolId).FirstOrDefault();

        /// <summary>
        /// The issue of the tool and the issues logged under it (the tools of a kit issued as a whole).
        /// </summary>
        public List<WcfIssuedTool> GetByIdOrLoggingId(int toolId) =>
            DbRows.Query<WcfIssuedTool>(mDbConnection, "SELECT * FROM IssuedTools WHERE ToolID = @tool OR LoggingToolID = @tool ORDER BY ToolID", "@tool", toolId);

        public List<WcfIssuedTool> GetListOfAll() => DbRows.Query<WcfIssuedTool>(mDbConnection, "SELECT * FROM IssuedTools ORDER BY ToolID");

        /// <summary>
        /// The issues of the tools a device holds.
        /// </summary>
        public List<WcfIssuedTool> GetListOfAllForDevice(int deviceLocationId) => DbRows.Query<WcfIssuedTool>(mDbConnection,
            "SELECT it.* FROM IssuedTools AS it INNER JOIN Tools AS t ON t.ID = it.ToolID WHERE t.DeviceLocationID = @location ORDER BY it.ToolID",
            "@location", deviceLocationId);

        /// <summary>
        /// Stores the issue, replacing the tool's earlier one.
        /// </summary>
        public void Set(WcfIssuedTool issuedTool)
        {
            if (DbRows.Update(mDbConnection, "IssuedTools", issuedTool, nameof(WcfIssuedTool.ToolId)) == 0)
            {
                DbRows.InsertAll(mDbConnection, "IssuedTools", issuedTool);
            }
        }

        /// <summary>
        /// Returns the tool.
        /// </summary>
        public void Delete(int toolId) => DbRows.Delete(mDbConnection, "IssuedTools", "ToolID", toolId);
    }

    /// <summary>
    /// The tools placed in kit tools.
    /// </summary>
    public class ToolsParentChildDb
    {
        private readonly DbConnection mDbConnection;

        public ToolsParentChildDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// Makes the children the kit's whole content; a child leaves any other kit it was in.
        /// </summary>
        public void SetChildren(int parentId, IEnumerable<WcfToolsParentChild> children)
        {
            DbRows.Delete(mDbConnection, "ToolsParentChild", "ParentID", parentId);
            foreach (var child in children)
            {
                Add(new WcfToolsParentChild { ParentId = parentId, ChildId = child.ChildId, LocationGenericsId = child.LocationGenericsId });
            }
        }

        private void Add(WcfToolsParentChild child)
        {
            Remove(child.ChildId);
            DbRows.InsertAll(mDbConnection, "ToolsParentChild", child);
            DbRows.Execute(mDbConnection, "UPDATE Tools SET ParentToolID = @parent WHERE ID = @child", "@parent", child.ParentId, "@child", child.ChildId);
        }

        private void Remove(int childId)
        {
            DbRows.Delete(mDbConnection, "ToolsParentChild", "ChildID", childId);
            DbRows.Execute(mDbConnection, "UPDATE Tools SET ParentToolID = NULL WHERE ID = @child", "@child", childId);
        }
    }

    /// <summary>
    /// The tags (barcodes, RFID) of tools and master tools (table Tags) and of locations (their
    /// Tag column); a tag names one of them.
    /// </summary>
    public class TagDb
    {
        private readonly DbConnection mDbConnection;

        public TagDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        public class TagEntry
        {
            public string Tag { get; set; }
            public int? ToolID { get; set; }
            public int? MasterToolID { get; set; }
            public int? LocationID { get; set; }
        }

        public TagEntry GetByTag(string tag) => DbRows.Query<TagEntry>(mDbConnection,
            "SELECT Tag, ToolID, MasterToolID, NULL AS LocationID FROM Tags WHERE Tag = @tag "
            + "UNION ALL SELECT Tag, NULL, NULL, ID FROM Locations WHERE Tag = @tag", "@tag", tag).FirstOrDefault();

        public void SetForTool(int toolId, string tag) => Set("ToolID", toolId, tag);

        public void SetForMasterTool(int masterToolId, string tag) => Set("MasterToolID", masterToolId, tag);

        private void Set(string ownerColumn, int ownerId, string tag)
        {
            DbRows.Execute(mDbConnection, $"DELETE FROM Tags WHERE {ownerColumn} = @owner", "@owner", ownerId);
            if (!string.IsNullOrEmpty(tag))
            {
                DbRows.Execute(mDbConnection, $"INSERT INTO Tags (Tag, {ownerColumn}) VALUES (@tag, @owner)", "@tag", tag, "@owner", ownerId);
            }
        }
    }
}
