using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using BackEnd.Tests.Database;
using ToolControlDatabase;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Getters;
using ToolControlDatabase.TableFillers;
using ToolControlDatabase.Update;
using ToolControlDatabase.UpdateManagers;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Xunit;

namespace BackEnd.Tests.People
{
    /// <summary>
    /// The people data layer on a database of each test's own, made by DbUpdater on the SQL
    /// Server stand-in.
    /// </summary>
    public class PeopleDataTests
    {
        private static DbConnection NewDatabase(string name)
        {
            var database = StandIn.NewDatabase(name);
            new DbUpdater(DalFactory.CreateSqlDatabaseConnectionString(StandIn.Server, database, "sa", StandIn.SaPassword).ConnectionString).DbUpdate();
            var connection = StandIn.Open(database);
            AddLocationsIfMissing(connection);
            return connection;
        }

        /// <summary>
        /// The root location and its closure row, where the locations area's tables are not built
        /// into this branch.
        /// </summary>
        private static void AddLocationsIfMissing(DbConnection connection)
        {
            var tables = DbRows.Values<string>(connection, "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES");
            if (!tables.Contains("Locations", StringComparer.OrdinalIgnoreCase))
            {
                DbRows.Execute(connection, "CREATE TABLE Locations (ID INT NOT NULL PRIMARY KEY); INSERT INTO Locations (ID) VALUES (1)");
            }
            if (!tables.Contains("LocationsClosure", StringComparer.OrdinalIgnoreCase))
            {
                DbRows.Execute(connection, "CREATE TABLE LocationsClosure (Ancestor INT NOT NULL, Descendant INT NOT NULL); INSERT INTO LocationsClosure VALUES (1, 1)");
            }
        }

        private static int Count(DbConnection connection, string table) => Convert.ToInt32(DbRows.Scalar(connection, $"SELECT COUNT(*) FROM {table}"));

        private static List<WcfEventLog> Apply(ToolControlSystem.Interfaces.IDbUpdateManager updater, LogInfo logInfo)
        {
            Assert.Empty(updater.Validate(logInfo));
            updater.ManageUpdate(logInfo);
            return updater.LogChanges(logInfo);
        }

        [Fact]
        public void DbUpdateCreatesTheSchemaWithItsDefaultsAndASecondRunChangesNothing()
        {
            var database = StandIn.NewDatabase("PeopleSchema");
            var connectionString = DalFactory.CreateSqlDatabaseConnectionString(StandIn.Server, database, "sa", StandIn.SaPassword).ConnectionString;
            new DbUpdater(connectionString).DbUpdate();
            using (var connection = StandIn.Open(database))
            {
                AddLocationsIfMissing(connection);
                var counts = new[] { "Employees", "EmployeeAccess", "Profiles", "ProfilesPermissions", "EmployeeLocationProfiles", "Parameters" }
                    .ToDictionary(t => t, t => Count(connection, t));
                var parameters = new ServiceParametersDb(connection);
                Assert.Equal(1, parameters.Get(ParameterNamesService.VerificationRequired).ValueLong);
                Assert.NotNull(parameters.Get(ParameterNamesService.CalibrationMaintenance).ValueLong);
                Assert.NotNull(parameters.Get(ParameterNamesService.InspectionMaintenance).ValueLong);
                Assert.Equal(25, parameters.Get(ParameterNamesService.SmtpHostName).ValueLong);
                Assert.Equal(2, parameters.GetUserDefinedFieldTitles().Count(t => t != null));
                Assert.NotNull(new WcfEmployeeGetter(connection, "e.CustomerID = 'WebService'").GetAll().SingleOrDefault());

                var superuser = new WcfEmployeeGetter(connection, "e.CustomerID = 'Superuser'").GetAll().Single();
                var permissions = new ProfileDb(connection).GetEmployeeCombinedPermissions(superuser.Id, 1);
                Assert.True(Enum.GetValues(typeof(Permissions)).Cast<int>().All(p => permissions[p]));
                Assert.True(permissions[(int)(Permissions.PermissiveToolListMemberMustBePublic | Permissions.PermissiveToolListRequester)]);
                Assert.True(permissions[ProfilePermissions.StatusClearBase + (int)ToolStatuses.Missing - 1]);
                Assert.Empty(ProfilesTableFiller.GetUpdatesToProtectedProfiles(new WcfProfileGetter(connection).FilterByActive(), new StringBuilder()));

                new DbUpdater(connectionString).DbUpdate();
                Assert.All(counts, c => Assert.Equal(c.Value, Count(connection, c.Key)));
            }
        }
    }
}
