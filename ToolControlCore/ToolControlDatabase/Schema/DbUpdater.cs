/*
 * Opens one connection from the stored connection string and brings the database to the schema in
 * TableCreation.Tables. A database with no tables at all is built in full. Otherwise each listed
 * table is created if it is absent, or is given the columns it lacks. Existing tables and columns
 * are never dropped or changed. Default rows are added last on both paths, so they can rely on
 * every table already existing.
 */
using System.Linq;

namespace ToolControlDatabase
{
    /// <summary>
    /// Brings a database to the current schema: an empty database gets every table, an older one
    /// gets the tables and columns it lacks; then the missing default rows are added.
    /// </summary>
    public class DbUpdater
    {
        private readonly System.Data.Common.DbConnectionStringBuilder mDbConnectionString;

        public DbUpdater(System.Data.Common.DbConnectionStringBuilder dbConnectionString)
        {
            mDbConnectionString = dbConnectionString;
        }

        public void DbUpdate()
        {
            using (var dbConnection = DalFactory.GetDbConnection(mDbConnectionString))
            {
                dbConnection.Open();
                var creation = new TableCreation(dbConnection, TableCreation.DatabaseTargets.Service);
                // Lists every table in the database, whether or not it is in TableCreation.Tables,
                // so any table at all sends the run down the upgrade path.
                var existingTables = DbRows.Values<string>(dbConnection, "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES");
                if (existingTables.Count == 0)
                {
                    Common.Log.Write("Creating database tables");
                    creation.CreateDatabaseTablesFromScratch();
                }
                else
                {
                    foreach (var table in TableCreation.Tables)
                    {
                        UpgradeTable(dbConnection, table, existingTables.Any(t => string.Equals(t, table.Name, System.StringComparison.OrdinalIgnoreCase)));
                    }
                }
                creation.DefaultTableInitialization(existingTables.Count == 0);
            }
        }

        private static void UpgradeTable(System.Data.Common.DbConnection dbConnection, TableCreation.Table table, bool exists)
        {
            if (!exists)
            {
                Common.Log.Write($"Adding table {table.Name}");
                DbRows.Execute(dbConnection, table.CreateSql);
                return;
            }
            var columns = DbRows.Values<string>(dbConnection, "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @table", "@table", table.Name);
            // A column counts as present when the first word of its definition matches a
            // COLUMN_NAME, ignoring case. A new NOT NULL column needs a DEFAULT if the table may
            // already hold rows, because SQL Server refuses to add it otherwise.
            foreach (var definition in table.Columns.Where(c => !columns.Any(n => string.Equals(n, TableCreation.Table.ColumnName(c), System.StringComparison.OrdinalIgnoreCase))))
            {
                Common.Log.Write($"Adding column {table.Name}.{TableCreation.Table.ColumnName(definition)}");
                DbRows.Execute(dbConnection, $"ALTER TABLE {table.Name} ADD {definition}");
            }
        }
    }
}
