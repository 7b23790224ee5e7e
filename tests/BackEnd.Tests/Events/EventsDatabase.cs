using System.Data.Common;
using BackEnd.Tests.Database;
using ToolControlDatabase;

namespace BackEnd.Tests.Events
{
    internal static class EventsDatabase
    {
        /// <summary>
        /// A new database of the test's own with the service's schema, opened.
        /// </summary>
        public static DbConnection Create(string name)
        {
            StandIn.NewDatabase(name);
            new DbUpdater(ConnectionString(name)).DbUpdate();
            return StandIn.Open(name);
        }

        public static DbConnectionStringBuilder ConnectionString(string name) =>
            DalFactory.CreateSqlDatabaseConnectionString(StandIn.Server, name, "sa", StandIn.SaPassword);
    }
}
