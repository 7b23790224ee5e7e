/*
 * Reads tools and their related rows (master tools, default tools, kit contents, statuses,
 * maintenances and issues) from the database as Wcf objects. Each getter gives its base class a
 * select statement, a key column and an ordering. Its own methods pass a where clause with named
 * parameters to Filter, and take the first row where a single result is wanted. The tool and
 * master tool selects bring in the tag from Tags through a subquery, picking the owner's row with
 * the lowest Tags id. Several filters reach the tools of a device through a subquery on
 * Tools.DeviceLocationID, so kit contents, statuses and maintenances follow a tool's device
 * without storing it themselves.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Getters
{
    /// <summary>
    /// Paged getter over Tools, aliased t; the two constructors differ only in whether an order
    /// column and direction are handed to the base class.
    /// </summary>
    public class WcfToolGetter : AbstractPagedGetter<WcfTool>
    {
        public WcfToolGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        public WcfToolGetter(DbConnection dbConnection, string orderByColumn, string orderDirection) : base(dbConnection, orderByColumn, orderDirection)
        {
        }

        /// <summary>
        /// A tool's tag is kept in Tags (the first one, should a tool have several).
        /// </summary>
        protected override string SelectSql => "SELECT t.*, (SELECT TOP 1 g.Tag FROM Tags AS g WHERE g.ToolID = t.ID ORDER BY g.ID) AS Tag FROM Tools AS t";

        /// <summary>
        /// Key, column prefix and default order all name the alias t given to Tools in SelectSql,
        /// beside the alias g of the tag subquery.
        /// </summary>
        protected override string PrimaryKeyColumn => "t.ID";

        protected override string ColumnPrefix => "t.";

        protected override string DefaultOrderBy => "t.ID";

        /// <summary>
        /// Each row is read into a tool created with id 0, which is then filled from the reader's
        /// columns.
        /// </summary>
        protected override WcfTool Read(DbDataReader reader) => Fill(new WcfTool(0), reader);

        /// <summary>
        /// The tools whose home or device location is the location.
        /// </summary>
        public List<WcfTool> FilterByLocationId(int locationId, bool includeDeactivated) =>
            Filter("(t.HomeLocationID = @location OR t.DeviceLocationID = @location) AND (t.Deactivated = 0 OR @all = 1)",
                "@location", locationId, "@all", includeDeactivated);

        public List<WcfTool> FilterByDeviceLocationId(int deviceLocationId, bool includeDeactivated) =>
            Filter("t.DeviceLocationID = @location AND (t.Deactivated = 0 OR @all = 1)", "@location", deviceLocationId, "@all", includeDeactivated);

        /// <summary>
        /// The tool a legacy id on a legacy device's serial number stands for; a tool without a
        /// legacy mapping is named by its own id.
        /// </summary>
        public WcfTool GetByLegacyId(int legacyId, string serialNumber) =>
            Filter("t.ID IN (SELECT ToolID FROM LegacyTools WHERE LegacyID = @id AND SerialNumber = @serial)", "@id", legacyId, "@serial", serialNumber).FirstOrDefault()
            ?? Filter("t.ID = @id AND NOT EXISTS (SELECT 1 FROM LegacyTools WHERE ToolID = t.ID)", "@id", legacyId).FirstOrDefault();
    }

    public class WcfMasterToolGetter : AbstractPagedGetter<WcfMasterTool>
    {
        /// <summary>
        /// The user-defined field values of master tools are read by MasterToolUpdater.GetMasterToolUpdate,
        /// so this getter does not need the cache that callers hand to it.
        /// </summary>
        public WcfMasterToolGetter(DbConnection dbConnection, IUserDefinedFieldCacheProvider udfCache = null) : base(dbConnection)
        {
        }

        /// <summary>
        /// As in the tool select, the tag is taken from the master tool's Tags row with the lowest
        /// id, or is null when it has none.
        /// </summary>
        protected override string SelectSql =>
            "SELECT mt.*, (SELECT TOP 1 g.Tag FROM Tags AS g WHERE g.MasterToolID = mt.ID ORDER BY g.ID) AS Tag FROM MasterTools AS mt";

        protected override string PrimaryKeyColumn => "mt.ID";

        protected override string ColumnPrefix => "mt.";

        protected override string DefaultOrderBy => "mt.ID";

        /// <summary>
        /// Looks up the tool's master id in a subquery; a missing tool matches no row, so the
        /// result is null.
        /// </summary>
        public WcfMasterTool GetByToolId(int toolId) =>
            Filter("mt.ID = (SELECT MasterToolID FROM Tools WHERE ID = @tool)", "@tool", toolId).FirstOrDefault();
    }

    /// <summary>
    /// Default tools are selected without a table alias, so where clauses and ordering use bare
    /// column names.
    /// </summary>
    public class WcfDefaultToolGetter : AbstractPagedGetter<WcfDefaultTool>
    {
        public WcfDefaultToolGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        protected override string SelectSql => "SELECT ID, PartNumber, Description, MasterIdDefault, IssueBehavior FROM DefaultTools";

        protected override string DefaultOrderBy => "ID";

        /// <summary>
        /// The constructor arguments only seed the object; the reader's columns supply the real
        /// values.
        /// </summary>
        protected override WcfDefaultTool Read(DbDataReader reader) => Fill(new WcfDefaultTool(0, null, null, 0, IssueBehavior.Durable), reader);

        /// <summary>
        /// Both the part number and the issue behaviour must match; the first matching row is
        /// returned, or null when there is none.
        /// </summary>
        public WcfDefaultTool GetByPartNumberAndIssueBehavior(string partNumber, IssueBehavior issueBehavior) =>
            Filter("PartNumber = @part AND IssueBehavior = @behavior", "@part", partNumber, "@behavior", issueBehavior).FirstOrDefault();

        /// <summary>
        /// A page of the default tools, optionally only those of a part number and issue behaviour.
        /// </summary>
        public List<WcfDefaultTool> GetAll(int offset, int limit, string partNumber, int? issueBehavior, out int count) =>
            PageWhere(offset, limit, out count, ("PartNumber = @value", partNumber), ("IssueBehavior = @value", issueBehavior));
    }

    /// <summary>
    /// Kit definitions at the master tool level, holding the minimum and reload quantities of each
    /// child.
    /// </summary>
    public class WcfMasterToolParentChildGetter : AbstractGetter<WcfMasterToolParentChild>
    {
        public WcfMasterToolParentChildGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        protected override string SelectSql => "SELECT ParentID, ChildID, LocationGenericsID, MinQuantity, ReloadQuantity FROM MasterToolsParentChild";

        /// <summary>
        /// A parent has one row per child, so this key column alone does not single out a row.
        /// </summary>
        protected override string PrimaryKeyColumn => "ParentID";

        protected override string OrderBy => "ParentID, ChildID";

        public List<WcfMasterToolParentChild> FilterByParentId(int parentId) => Filter("ParentID = @parent", "@parent", parentId);
    }

    /// <summary>
    /// Kit contents of actual tools, keyed by ChildID because ToolsParentChildDb.SetChildren takes
    /// a child out of any other kit before placing it, leaving each child in at most one kit.
    /// </summary>
    public class WcfToolsParentChildGetter : AbstractGetter<WcfToolsParentChild>
    {
        public WcfToolsParentChildGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        protected override string SelectSql => "SELECT ParentID, ChildID, LocationGenericsID FROM ToolsParentChild";

        protected override string PrimaryKeyColumn => "ChildID";

        protected override string OrderBy => "ParentID, ChildID";

        public List<WcfToolsParentChild> FilterByParentId(int parentId) => Filter("ParentID = @parent", "@parent", parentId);

        /// <summary>
        /// The kit contents of the kits at a device.
        /// </summary>
        public List<WcfToolsParentChild> FilterByDeviceLocationId(int deviceLocationId) =>
            Filter("ParentID IN (SELECT ID FROM Tools WHERE DeviceLocationID = @location)", "@location", deviceLocationId);
    }

    /// <summary>
    /// Statuses applied to tools, one row per tool and status type, recording the employee who
    /// applied each and the date.
    /// </summary>
    public class WcfToolStatusGetter : AbstractGetter<WcfToolStatus>
    {
        public WcfToolStatusGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        protected override string SelectSql => "SELECT ToolID, StatusID, EmployeeID, DateApplied FROM ToolStatus";

        /// <summary>
        /// ToolID is the key column even though a tool may carry several statuses;
        /// GetByToolIdAndStatusId picks out a single row.
        /// </summary>
        protected override string PrimaryKeyColumn => "ToolID";

        protected override string OrderBy => "ToolID, StatusID";

        /// <summary>
        /// Splits the tuple key into its tool and status parts.
        /// </summary>
        public WcfToolStatus GetByPrimaryKey((int toolId, int statusId) key) => GetByToolIdAndStatusId(key.toolId, key.statusId);

        public WcfToolStatus GetByToolIdAndStatusId(int toolId, int statusId) =>
            Filter("ToolID = @tool AND StatusID = @status", "@tool", toolId, "@status", statusId).FirstOrDefault();

        public List<WcfToolStatus> FilterByToolId(int toolId) => Filter("ToolID = @tool", "@tool", toolId);

        /// <summary>
        /// The statuses of the tool and of the tools issued under it (the parts of an issued kit).
        /// </summary>
        public List<WcfToolStatus> FilterByToolIdOrIssuedToolLoggingId(int toolId) =>
            Filter("ToolID = @tool OR ToolID IN (SELECT ToolID FROM IssuedTools WHERE LoggingToolID = @tool)", "@tool", toolId);

        /// <summary>
        /// Statuses of every tool whose device is the given location.
        /// </summary>
        public List<WcfToolStatus> FilterByToolDeviceLocationId(int deviceLocationId) =>
            Filter("ToolID IN (SELECT ID FROM Tools WHERE DeviceLocationID = @location)", "@location", deviceLocationId);
    }

    /// <summary>
    /// Paged getter over each tool's maintenance state per master maintenance: the due and last
    /// dates and the cycle, use and issue counters.
    /// </summary>
    public class WcfToolMaintenanceGetter : AbstractPagedGetter<WcfToolMaintenance>
    {
        public WcfToolMaintenanceGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        public WcfToolMaintenanceGetter(DbConnection dbConnection, string orderByColumn, string orderDirection) : base(dbConnection, orderByColumn, orderDirection)
        {
        }

        protected override string SelectSql => "SELECT ToolID, MasterMaintenanceID, DueDate, DateLastMaintenance, Cycles, Uses, Issues FROM ToolMaintenance";

        protected override string PrimaryKeyColumn => "ToolID";

        /// <summary>
        /// Sorting by maintenance after tool keeps one tool's entries together.
        /// </summary>
        protected override string DefaultOrderBy => "ToolID, MasterMaintenanceID";

        public List<WcfToolMaintenance> FilterByToolId(int toolId) => Filter("ToolID = @tool", "@tool", toolId);

        public List<WcfToolMaintenance> FilterByMasterMaintenanceId(int masterMaintenanceId) =>
            Filter("MasterMaintenanceID = @maintenance", "@maintenance", masterMaintenanceId);

        /// <summary>
        /// The first matching row, or null when the tool has no such maintenance.
        /// </summary>
        public WcfToolMaintenance GetByToolIdAndMasterMaintenanceId(int toolId, int masterMaintenanceId) =>
            Filter("ToolID = @tool AND MasterMaintenanceID = @maintenance", "@tool", toolId, "@maintenance", masterMaintenanceId).FirstOrDefault();

        public List<WcfToolMaintenance> FilterByDeviceLocationId(int deviceLocationId) =>
            Filter("ToolID IN (SELECT ID FROM Tools WHERE DeviceLocationID = @location)", "@location", deviceLocationId);
    }

    /// <summary>
    /// Issued tools by tool id.
    /// </summary>
    public class WcfIssuedToolGetter : AbstractGetter<WcfIssuedTool>
    {
        public WcfIssuedToolGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        protected override string SelectSql => "SELECT * FROM IssuedTools";

        /// <summary>
        /// IssuedTools holds one row per tool, so ToolID serves as the key.
        /// </summary>
        protected override string PrimaryKeyColumn => "ToolID";

        protected override string OrderBy => "ToolID";
    }
}
