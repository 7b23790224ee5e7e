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

namespace ToolControlDatabase
{
    using System.Data.Common;
    using System.Linq;

    /// <summary>
    /// DbRows.Insert and Update for rows whose number or date columns may be null. SqlClient sends
    /// a null without a type as text, which the server may refuse for such a column: inserts leave
    /// those columns out (they default to NULL) and updates set them to NULL in the statement.
    /// </summary>
    internal static class NullSafeRows
    {
        public static int Insert(DbConnection connection, string table, object row, string identityColumn, params string[] skipColumns) =>
            DbRows.Insert(connection, table, row, identityColumn, skipColumns.Concat(NullColumns(row)).ToArray());

        public static void InsertAll(DbConnection connection, string table, object row) => DbRows.InsertAll(connection, table, row, NullColumns(row));

        public static void Update(DbConnection connection, string table, object row, string keyColumn, params string[] skipColumns)
        {
            var nulls = NullColumns(row).Except(skipColumns, StringComparer.OrdinalIgnoreCase).ToArray();
            DbRows.Update(connection, table, row, keyColumn, skipColumns.Concat(nulls).ToArray());
            if (nulls.Length > 0)
            {
                var key = DbRows.Columns(row.GetType()).First(p => p.Name.Equals(keyColumn, StringComparison.OrdinalIgnoreCase)).GetValue(row);
                DbRows.Execute(connection, $"UPDATE {table} SET {string.Join(", ", nulls.Select(n => n + " = NULL"))} WHERE {keyColumn} = @key", "@key", key);
            }
        }

        private static string[] NullColumns(object row) =>
            DbRows.Columns(row.GetType()).Where(p => p.PropertyType != typeof(string) && p.GetValue(row) == null).Select(p => p.Name).ToArray();
    }
}
