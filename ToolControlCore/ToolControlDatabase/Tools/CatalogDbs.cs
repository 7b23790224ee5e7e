using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// The statuses set on tools (ToolStatus, one row per tool and status).
    /// </summary>
    public class ToolStatusDb
    {
        private readonly DbConnection mDbConnection;

        public ToolStatusDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        public void Add(WcfToolStatus status) => DbRows.InsertAll(mDbConnection, "ToolStatus", status);

        public void Delete(WcfToolStatus status) =>
            DbRows.Execute(mDbConnection, "DELETE FROM ToolStatus WHERE ToolID = @tool AND StatusID = @status", "@tool", status.ToolID, "@status", status.StatusID);

        /// <summary>
        /// Sets the status (its tool id aside) anew on the tool of every device whose tool is active.
        /// </summary>
        public void AddForActiveDevices(WcfToolStatus status)
        {
            const string activeDeviceTools = "SELECT d.ToolID FROM Devices AS d INNER JOIN Tools AS t ON t.ID = d.ToolID WHERE t.Deactivated = 0";
            DbRows.Execute(mDbConnection, $"DELETE FROM ToolStatus WHERE StatusID = @status AND ToolID IN ({activeDeviceTools})", "@status", status.StatusID);
            DbRows.Execute(mDbConnection, "INSERT INTO ToolStatus (ToolID, StatusID, EmployeeID, DateApplied) "
                + $"SELECT ToolID, @status, @employee, @applied FROM ({activeDeviceTools}) AS active",
                "@status", status.StatusID, "@employee", status.EmployeeID > 0 ? (object)status.EmployeeID : null, "@applied", status.DateApplied);
        }
    }

    /// <summary>
    /// Writes master tools with their tags and user-defined field values; reads the master tools
    /// that use a verification. The tables here carry no version stamps, so the
    /// readOnlyDespiteVersionStamp flag of the callers' form changes nothing.
    /// </summary>
    public class MasterToolDb
    {
        private readonly DbConnection mDbConnection;
        private readonly IUserDefinedFieldCacheProvider mUdfCache;

        public MasterToolDb(DbConnection dbConnection, bool readOnlyDespiteVersionStamp, IUserDefinedFieldCacheProvider udfCache)
        {
            mDbConnection = dbConnection;
            mUdfCache = udfCache;
        }

        public List<int> GetIdsForIssueVerification(int verificationId) =>
            DbRows.Values<int>(mDbConnection, "SELECT ID FROM MasterTools WHERE IssueVerify = @id ORDER BY ID", "@id", verificationId);

        public List<int> GetIdsForReturnVerification(int verificationId) =>
            DbRows.Values<int>(mDbConnection, "SELECT ID FROM MasterTools WHERE ReturnVerify = @id ORDER BY ID", "@id", verificationId);

        /// <summary>
        /// Inserts the master tool and sets its new id.
        /// </summary>
        public int Add(WcfMasterTool masterTool)
        {
            masterTool.Id = DbRows.Insert(mDbConnection, "MasterTools", masterTool, "Id", nameof(WcfMasterTool.Tag));
            new TagDb(mDbConnection).SetForMasterTool(masterTool.Id, masterTool.Tag);
            return masterTool.Id;
        }

        public void Update(WcfMasterTool masterTool)
        {
            DbRows.Update(mDbConnection, "MasterTools", masterTool, "Id", nameof(WcfMasterTool.Tag));
            new TagDb(mDbConnection).SetForMasterTool(masterTool.Id, masterTool.Tag);
        }

        /// <summary>
        /// The values of the master tool's user-defined fields, by field id: every master tool
        /// field of the cache, null where no value is stored.
        /// </summary>
        public Dictionary<int, string> GetUserDefinedFieldValues(int masterToolId)
        {
            var stored = DbRows.Query(mDbConnection, "SELECT UserDefinedFieldID, Value FROM MasterToolsUserDefinedFields WHERE MasterToolID = @id",
                r => (Field: r.GetInt32(0), Value: r.IsDBNull(1) ? null : r.GetString(1)), "@id", masterToolId).ToDictionary(v => v.Field, v => v.Value);
            return MasterToolFieldIds().ToDictionary(id => id, id => stored.TryGetValue(id, out var value) ? value : null);
        }

        /// <summary>
        /// Stores the values of the fields that exist for master tools; others are ignored.
        /// </summary>
        public void SetUserDefinedFieldValues(int masterToolId, Dictionary<int, string> values)
        {
            var fields = MasterToolFieldIds();
            foreach (var value in values.Where(v => fields.Contains(v.Key)))
            {
                DbRows.Execute(mDbConnection, "DELETE FROM MasterToolsUserDefinedFields WHERE MasterToolID = @tool AND UserDefinedFieldID = @field",
                    "@tool", masterToolId, "@field", value.Key);
                if (value.Value != null)
                {
                    DbRows.Execute(mDbConnection, "INSERT INTO MasterToolsUserDefinedFields (MasterToolID, UserDefinedFieldID, Value) VALUES (@tool, @field, @value)",
                        "@tool", masterToolId, "@field", value.Key, "@value", value.Value);
                }
            }
        }

        private HashSet<int> MasterToolFieldIds() =>
            new HashSet<int>(mUdfCache?.GetUserDefinedFieldCache(UserDefinedFieldTargets.MasterTool).Select(f => f.ID)
                             ?? DbRows.Values<int>(mDbConnection, "SELECT ID FROM UserDefinedFields WHERE TargetTable = @target", "@target", UserDefinedFieldTargets.MasterTool));
    }

    /// <summary>
    /// The maintenance schedules of master tools. The tables here carry no version stamps, so the
    /// readOnlyDespiteVersionStamp flag of the callers' form changes nothing.
    /// </summary>
    public class MasterMaintenanceDb
    {
        private readonly DbConnection mDbConnection;

        public MasterMaintenanceDb(DbConnection dbConnection, bool readOnlyDespiteVersionStamp)
        {
            mDbConnection = dbConnection;
        }

        public List<WcfMasterMaintenance> GetListOfAll() => DbRows.Query<WcfMasterMaintenance>(mDbConnection, "SELECT * FROM MasterMaintenance ORDER BY ID");

        public WcfMasterMaintenance GetById(int id) =>
            DbRows.Query<WcfMasterMaintenance>(mDbConnection, "SELECT * FROM MasterMaintenance WHERE ID = @id", "@id", id).FirstOrDefault();

    }

    /// <summary>
    /// The quantities of master tools that locations are watched for.
    /// </summary>
    public class ToolQuantityMonitorsDb
    {
        private readonly DbConnection mDbConnection;

        public ToolQuantityMonitorsDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        public List<WcfToolQuantityMonitor> GetListOfAllForLocation(int locationId, int? masterToolId) => DbRows.Query<WcfToolQuantityMonitor>(mDbConnection,
            "SELECT * FROM ToolQuantityMonitors WHERE LocationID = @location" + (masterToolId == null ? "" : " AND MasterToolID = @master") + " ORDER BY MasterToolID",
            masterToolId == null ? new object[] { "@location", locationId } : new object[] { "@location", locationId, "@master", masterToolId });

        public WcfToolQuantityMonitor GetByIds(int locationId, int masterToolId) => GetListOfAllForLocation(locationId, masterToolId).FirstOrDefault();
    }

    /// <summary>
    /// A relation of audit types to other items (locations, maintenance types or status types),
    /// as pairs of audit type id (Id1) and item id (Id2).
    /// </summary>
    public abstract class AbstractAuditTypesRelationDb
    {
        private readonly DbConnection mDbConnection;
        private readonly string mTable;
        private readonly string mItemColumn;

        protected AbstractAuditTypesRelationDb(DbConnection dbConnection, string table, string itemColumn)
        {
            mDbConnection = dbConnection;
            mTable = table;
            mItemColumn = itemColumn;
        }

        public List<WcfIdRelation> GetListOfAll() => DbRows.Query<WcfIdRelation>(mDbConnection,
            $"SELECT AuditTypeID AS Id1, {mItemColumn} AS Id2 FROM {mTable} ORDER BY AuditTypeID, {mItemColumn}");

        protected List<int> GetForAuditType(int auditTypeId) =>
            DbRows.Values<int>(mDbConnection, $"SELECT {mItemColumn} FROM {mTable} WHERE AuditTypeID = @id ORDER BY {mItemColumn}", "@id", auditTypeId);

        /// <summary>
        /// Takes a deleted item out of every audit type.
        /// </summary>
        public void RemoveItem(int itemId) => DbRows.Delete(mDbConnection, mTable, mItemColumn, itemId);

        /// <summary>
        /// Makes the items the audit type's whole set.
        /// </summary>
        public void Set(int auditTypeId, IEnumerable<int> itemIds)
        {
            DbRows.Delete(mDbConnection, mTable, "AuditTypeID", auditTypeId);
            foreach (var id in itemIds.Distinct())
            {
                DbRows.Execute(mDbConnection, $"INSERT INTO {mTable} (AuditTypeID, {mItemColumn}) VALUES (@audit, @item)", "@audit", auditTypeId, "@item", id);
            }
        }
    }

    public class AuditTypesLocationsDb : AbstractAuditTypesRelationDb
    {
        public AuditTypesLocationsDb(DbConnection dbConnection) : base(dbConnection, "AuditTypesLocations", "LocationID")
        {
        }

        public List<int> GetLocationsForAuditType(int auditTypeId) => GetForAuditType(auditTypeId);
    }

    public class AuditTypesMaintenanceTypesDb : AbstractAuditTypesRelationDb
    {
        public AuditTypesMaintenanceTypesDb(DbConnection dbConnection) : base(dbConnection, "AuditTypesMaintenanceTypes", "MaintenanceTypeID")
        {
        }

        public List<int> GetMaintenanceTypesForAuditType(int auditTypeId) => GetForAuditType(auditTypeId);
    }

    public class AuditTypesStatusTypesDb : AbstractAuditTypesRelationDb
    {
        public AuditTypesStatusTypesDb(DbConnection dbConnection) : base(dbConnection, "AuditTypesStatusTypes", "StatusTypeID")
        {
        }

        public List<int> GetStatusTypesForAuditType(int auditTypeId) => GetForAuditType(auditTypeId);
    }
}
