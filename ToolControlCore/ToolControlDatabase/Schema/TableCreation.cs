using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace ToolControlDatabase
{
    /// <summary>
    /// The schema in T-SQL: every table with its column definitions, and the default rows the
    /// service reads at start. Each area of the data layer lists its tables in its own part of
    /// this class (TableCreation.*.cs).
    /// </summary>
    public partial class TableCreation
    {
        public enum DatabaseTargets
        {
            Service
        }

        /// <summary>
        /// A table: its name and its T-SQL column definitions ("Name NVARCHAR(50) NULL"); the
        /// first word of a definition is the column name.
        /// </summary>
        public class Table
        {
            public Table(string name, params string[] columns)
            {
                Name = name;
                Columns = columns;
            }

            public string Name { get; }
            public string[] Columns { get; }

            public string CreateSql => $"CREATE TABLE {Name} ({string.Join(", ", Columns)})";

            public static string ColumnName(string definition) => definition.Split(' ')[0];
        }

        private readonly DbConnection mDbConnection;
        private readonly DatabaseTargets mTarget;

        public TableCreation(DbConnection dbConnection, DatabaseTargets target)
        {
            mDbConnection = dbConnection;
            mTarget = target;
        }

        public static IEnumerable<Table> Tables =>
            PeopleTables.Concat(LocationTables).Concat(ToolTables).Concat(EventTables);

        public void CreateDatabaseTablesFromScratch()
        {
            foreach (var table in Tables)
            {
                DbRows.Execute(mDbConnection, table.CreateSql);
            }
        }

        /// <summary>
        /// Adds the default rows that are missing; each statement checks for its row first, so
        /// this runs on a new database and on every start alike.
        /// </summary>
        public void DefaultTableInitialization(bool newDatabase)
        {
            foreach (var statement in PeopleDefaults.Concat(LocationDefaults).Concat(ToolDefaults))
            {
                DbRows.Execute(mDbConnection, statement);
            }
        }
    }
}
