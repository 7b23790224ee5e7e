/*
 * Tests the people data layer against a database made for each test by DbUpdater on the StandIn
 * server. It covers schema defaults and a repeat update that adds nothing; employee saving,
 * reading, change logging and deactivation; password authentication; employee tokens; and profiles
 * with their granting rules. NewDatabase creates and upgrades a fresh database, adds a minimal
 * Locations and LocationsClosure pair if the update left them out, and returns an open connection
 * that the test disposes. Most writes go through Apply, which requires the update manager to
 * validate with no errors, then runs ManageUpdate and LogChanges in that order. The last test
 * reads the same rows through the legacy web service's own SQL.
 */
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
using ToolControlService.CallbackUpdates;
using ToolControlService.UpdateManagers;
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
        /// <summary>
        /// Each test passes its own name so the databases don't collide; the caller owns and
        /// disposes the open connection returned.
        /// </summary>
        private static DbConnection NewDatabase(string name)
        {
            var database = StandIn.NewDatabase(name);
            // The schema is built through a separate sa connection string before the test
            // connection is opened, so the test sees the finished schema.
            new DbUpdater(DalFactory.CreateSqlDatabaseConnectionString(StandIn.Server, database, "sa", StandIn.SaPassword)).DbUpdate();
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
            // Table names are read once, and the checks ignore case, so an existing table of
            // either spelling is left alone.
            var tables = DbRows.Values<string>(connection, "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES");
            if (!tables.Contains("Locations", StringComparer.OrdinalIgnoreCase))
            {
                // Location 1 is the home location and profile target in every test, so it must
                // exist.
                DbRows.Execute(connection, "CREATE TABLE Locations (ID INT NOT NULL PRIMARY KEY); INSERT INTO Locations (ID) VALUES (1)");
            }
            if (!tables.Contains("LocationsClosure", StringComparer.OrdinalIgnoreCase))
            {
                // The row (1, 1) puts location 1 in the closure as its own descendant.
                DbRows.Execute(connection, "CREATE TABLE LocationsClosure (Ancestor INT NOT NULL, Descendant INT NOT NULL); INSERT INTO LocationsClosure VALUES (1, 1)");
            }
        }

        /// <summary>
        /// The table name is interpolated into the SQL, so callers pass only the fixed names used
        /// in this class.
        /// </summary>
        private static int Count(DbConnection connection, string table) => Convert.ToInt32(DbRows.Scalar(connection, $"SELECT COUNT(*) FROM {table}"));

        /// <summary>
        /// Asserting an empty validation result first stops the test before anything is written if
        /// the update is refused; the list LogChanges returns is what the tests inspect for actions
        /// and IDs.
        /// </summary>
        private static List<WcfEventLog> Apply(ToolControlSystem.Interfaces.IDbUpdateManager updater, LogInfo logInfo)
        {
            Assert.Empty(updater.Validate(logInfo));
            updater.ManageUpdate(logInfo);
            return updater.LogChanges(logInfo);
        }

        [Fact]
        public void DbUpdateCreatesTheSchemaWithItsDefaultsAndASecondRunChangesNothing()
        {
            // Built by hand rather than through NewDatabase, so the connection string can be
            // reused for the second DbUpdate.
            var database = StandIn.NewDatabase("PeopleSchema");
            var connectionString = DalFactory.CreateSqlDatabaseConnectionString(StandIn.Server, database, "sa", StandIn.SaPassword);
            new DbUpdater(connectionString).DbUpdate();
            using (var connection = StandIn.Open(database))
            {
                AddLocationsIfMissing(connection);
                // Row counts are taken after the first update, to compare with those after the
                // second run.
                var counts = new[] { "Employees", "EmployeeAccess", "Profiles", "ProfilesPermissions", "EmployeeLocationProfiles", "Parameters" }
                    .ToDictionary(t => t, t => Count(connection, t));
                var parameters = new ServiceParametersDb(connection);
                Assert.Equal(1, parameters.Get(ParameterNamesService.VerificationRequired).ValueLong);
                Assert.NotNull(parameters.Get(ParameterNamesService.CalibrationMaintenance).ValueLong);
                Assert.NotNull(parameters.Get(ParameterNamesService.InspectionMaintenance).ValueLong);
                Assert.Equal(25, parameters.Get(ParameterNamesService.SmtpHostName).ValueLong);
                // Exactly two user-defined field titles have defaults; the rest are null.
                Assert.Equal(2, parameters.GetUserDefinedFieldTitles().Count(t => t != null));
                Assert.NotNull(new WcfEmployeeGetter(connection, "e.CustomerID = 'WebService'").GetAll().SingleOrDefault());

                var superuser = new WcfEmployeeGetter(connection, "e.CustomerID = 'Superuser'").GetAll().Single();
                var permissions = new ProfileDb(connection).GetEmployeeCombinedPermissions(superuser.Id, 1);
                // At location 1, Superuser holds every defined Permissions value, plus indexes
                // outside the enum: a combined flag value, and a status-clear slot whose index is
                // StatusClearBase plus the status value minus one.
                Assert.True(Enum.GetValues(typeof(Permissions)).Cast<int>().All(p => permissions[p]));
                Assert.True(permissions[(int)(Permissions.PermissiveToolListMemberMustBePublic | Permissions.PermissiveToolListRequester)]);
                Assert.True(permissions[ProfilePermissions.StatusClearBase + (int)ToolStatuses.Missing - 1]);
                // No protected-profile fixes are pending right after the schema is made.
                Assert.Empty(ProfilesTableFiller.GetUpdatesToProtectedProfiles(new WcfProfileGetter(connection).FilterByActive(), new StringBuilder()));

                // The second run must leave the row count of every counted table unchanged.
                new DbUpdater(connectionString).DbUpdate();
                Assert.All(counts, c => Assert.Equal(c.Value, Count(connection, c.Key)));
            }
        }

        [Fact]
        public void EmployeeSavedIsReadBackAndLoggedAndItsChangesAreLoggedAgainstThePreviousState()
        {
            using (var connection = NewDatabase("PeopleEmployee"))
            {
                // Employee 5 is recorded as the one making the changes; the fixed log time is
                // later matched against EventTime.
                var logInfo = new LogInfo(connection, 5, new DateTime(2024, 3, 4, 5, 6, 7));
                // Id -1 marks a new row. After Apply, GroupUpdater has replaced it with the stored
                // ID, which the employee's Groups list below then picks up.
                var group = new WcfGroupUpdate { Group = new WcfGroup { Id = -1, Name = "Night shift", HomeLocationId = 1 } };
                Apply(new GroupUpdater(group, true), logInfo);
                // ToolUserName names one of the default profiles that DbUpdater creates.
                var profileId = new WcfProfileGetter(connection).FilterByActive().Single(p => p.Name == ProfilesTableFiller.ToolUserName).Id;
                var update = new WcfEmployeeUpdate
                {
                    Employee = new WcfEmployee
                    {
                        Id = -1, CustomerId = "E-17", UserName = "jdoe", FirstName = "Jane", LastName = "Doe", Badge = "B-17", HomeLocationId = 1,
                        Language = Languages.German, TemporaryBadge = new WcfTemporaryBadge { Badge = "T-9", EndTime = new DateTime(2030, 1, 2, 3, 4, 5) },
                    },
                    EmployeeAccess = new WcfEmployeeAccess { PwHash = "secret1", ForcePwChange = true },
                    Groups = new List<int> { group.Group.Id },
                    LocationProfiles = new List<WcfProfileRelation> { new WcfProfileRelation { TargetID = 1, ProfileID = profileId } },
                };
                // Driven without LogChanges so that its Callbacks and previous info can be
                // checked; the log rows are read straight from EventLog, which shows that
                // ManageUpdate alone writes them.
                var updater = new EmployeeServiceUpdater(update);
                Assert.Empty(updater.Validate(logInfo));
                updater.ManageUpdate(logInfo);
                int id = update.Employee.Id;
                Assert.True(id > 0);
                // After saving, the plain password is cleared from the update object; the log text
                // mentions a password change but never holds the password itself.
                Assert.Null(update.EmployeeAccess.PwHash);
                // A new employee has no previous state, reported as "(Empty)".
                Assert.Equal("(Empty)", updater.GetPreviousInfo());
                Assert.Contains(updater.Callbacks, c => c is EmployeeUpdateCallback);
                Assert.Contains(updater.Callbacks, c => c is EventLogsUpdateCallback);
                // The alias maps ActionID onto the Action property.
                var logs = DbRows.Query<WcfEventLog>(connection, "SELECT EventTime, ActionID AS Action, DataType, DataIDWas, DataIDIs, Data, EmployeeID,"
                    + " AffectedEmployeeID, GroupID, LocationDestID FROM EventLog");

                var added = logs.Single(l => l.DataType == EventLogDataTypes.Employee);
                // For an added employee, DataIDWas is null, DataIDIs and AffectedEmployeeID are
                // the new ID, and EmployeeID is the logger, 5.
                Assert.Equal((LogActions.Added, (int?)null, (int?)id, (int?)id, (int?)5, logInfo.LogTime),
                    (added.Action, added.DataIDWas, added.DataIDIs, added.AffectedEmployeeId, added.EmployeeId, added.EventTime));
                Assert.Contains("password changed", added.Data);
                Assert.DoesNotContain("secret1", added.Data);
                // Group membership and the location profile each get their own log row, typed
                // Personnel and Profile.
                Assert.Contains(logs, l => l.DataType == EventLogDataTypes.Personnel && l.Action == LogActions.Added && l.GroupID == group.Group.Id);
                Assert.Contains(logs, l => l.DataType == EventLogDataTypes.Profile && l.DataIDIs == profileId && l.LocationDestID == 1);

                var read = new WcfEmployeeUpdateGetter(connection).GetByPrimaryKey(id);
                // DisplayName is the first and last name joined by a space.
                Assert.Equal(("E-17", "jdoe", "Jane Doe", "B-17", Languages.German, 1), (read.Employee.CustomerId, read.Employee.UserName,
                    read.Employee.DisplayName, read.Employee.Badge, read.Employee.Language, read.Employee.HomeLocationId));
                Assert.Equal(("T-9", new DateTime(2030, 1, 2, 3, 4, 5), id), (read.Employee.TemporaryBadge.Badge, read.Employee.TemporaryBadge.EndTime, read.Employee.TemporaryBadge.EmployeeId));
                // The getter returns no hash, only the employee link and the ForcePwChange flag.
                Assert.Equal((id, true, null), (read.EmployeeAccess.EmployeeId, read.EmployeeAccess.ForcePwChange, read.EmployeeAccess.PwHash));
                Assert.Equal(new[] { group.Group.Id }, read.Groups);
                Assert.Equal((1, profileId), (read.LocationProfiles.Single().TargetID, read.LocationProfiles.Single().ProfileID));
                // The temporary badge finds the employee just as the main badge does.
                Assert.Equal(id, new EmployeeDb(connection).GetByBadge("T-9").Id);
                // Searching for "E-17" from offset 0 with 10 per page finds one match; with no
                // text from offset 1, two rows come back while the out value counts all 3.
                Assert.Equal(id, new WcfEmployeeUpdateGetter(connection).FilterBy(0, 10, out int found, "E-17", 1).Single().Employee.Id);
                Assert.Equal(1, found);
                Assert.Equal(2, new WcfEmployeeUpdateGetter(connection).FilterBy(1, 10, out int all, null, 1).Count);
                Assert.Equal(3, all);
                // The ToolUser profile at location 1 grants CreateCompleteToolSessions.
                Assert.True(new ProfileDb(connection).GetEmployeeCombinedPermissions(id, 1)[(int)Permissions.CreateCompleteToolSessions]);

                // The change reuses the object read back, so the fields not set here keep their
                // stored values.
                var change = new WcfEmployeeUpdate { Employee = read.Employee };
                change.Employee.LastName = "Roe";
                change.Employee.Deactivated = true;
                change.Employee.TemporaryBadge = null;
                var changer = new EmployeeUpdater(change, true);
                // The edit yields one Changed log: its Data has the new name, while
                // GetPreviousInfo holds the old one.
                var changed = Apply(changer, logInfo).Single();
                Assert.Equal((LogActions.Changed, (int?)id, (int?)id), (changed.Action, changed.DataIDWas, changed.DataIDIs));
                Assert.Contains("Jane Doe", changer.GetPreviousInfo());
                Assert.Contains("Jane Roe", changed.Data);
                // Once deactivated, the employee is hidden from the default lookups by ID and
                // badge; gotoRawData still returns the row, with the temporary badge gone.
                Assert.Null(new EmployeeDb(connection).GetById(id));
                Assert.Null(new EmployeeDb(connection).GetByBadge("B-17"));
                var raw = new EmployeeDb(connection, gotoRawData: true).GetById(id);
                Assert.Equal(("Roe", true, null), (raw.LastName, raw.Deactivated, raw.TemporaryBadge));
                Assert.Equal(new[] { group.Group.Id }, new WcfEmployeeUpdateGetter(connection).GetByPrimaryKey(id).Groups);
                // Saving the raw state unchanged produces no log entries.
                Assert.Empty(Apply(new EmployeeUpdater(new WcfEmployeeUpdate { Employee = raw }, true), logInfo));
            }
        }

        [Fact]
        public void AuthenticatorRefusesAWrongPasswordAndAcceptsTheRightOne()
        {
            using (var connection = NewDatabase("PeopleAuthenticate"))
            {
                // Parameters are read from the fresh database, so the default authentication
                // settings apply.
                var authenticator = new Authenticator { AuthenticationParametersCurrent = new ServiceParametersDb(connection).GetAuthenticationParams() };
                // The default superuser account logs in with its user name as its password; the
                // result reports an expired renewal period but still returns the employee ID.
                Assert.Equal(AuthenticationResult.SuccessRenewalPeriodExpired, authenticator.AuthenticateUser("superuser", "superuser", connection, out int superuser));
                Assert.True(superuser > 0);

                var employee = new WcfEmployeeUpdate
                {
                    Employee = new WcfEmployee { Id = -1, UserName = "mhill", LastName = "Hill", HomeLocationId = 1 },
                    EmployeeAccess = new WcfEmployeeAccess { PwHash = SaltedHasher.GetHash("right-one", SaltedHasher.PasswordSalt) },
                };
                Apply(new EmployeeUpdater(employee, true), new LogInfo(connection, superuser, DateTime.UtcNow));

                Assert.Equal(AuthenticationResult.InvalidCredentials, authenticator.AuthenticateUser("mhill", "wrong-one", connection, out int refused));
                // A refused login returns StdId.NewId as the employee ID.
                Assert.Equal(StdId.NewId, refused);
                Assert.Equal(AuthenticationResult.Success, authenticator.AuthenticateUser("mhill", "right-one", connection, out int accepted));
                Assert.Equal(employee.Employee.Id, accepted);

                var change = new WcfEmployeeUpdate
                {
                    Employee = new EmployeeDb(connection).GetById(accepted),
                    EmployeeAccess = new WcfEmployeeAccess { EmployeeId = accepted, PwHash = "new-one" },
                };
                // Logged as the employee changing their own password; afterwards the old password
                // fails.
                Apply(new EmployeeUpdater(change, true), new LogInfo(connection, accepted, DateTime.UtcNow));
                Assert.Equal(AuthenticationResult.InvalidCredentials, authenticator.AuthenticateUser("mhill", "right-one", connection, out _));
                Assert.Equal(AuthenticationResult.Success, authenticator.AuthenticateUser("mhill", "new-one", connection, out _));

                // In Domain mode with a domain list, the stored password is no longer accepted,
                // and the validator reports problems for these parameters on this database.
                var domainOnly = new WcfAuthenticationParameters { Mode = AuthenticationMode.Domain, UserDomains = new[] { "CORP" } };
                authenticator.AuthenticationParametersCurrent = domainOnly;
                Assert.Equal(AuthenticationResult.InvalidCredentials, authenticator.AuthenticateUser("mhill", "new-one", connection, out _));
                Assert.NotEmpty(ToolControlDatabase.Validators.AuthenticationParametersValidator.Validate(domainOnly, connection, true));
            }
        }

        [Fact]
        public void TokenIsActiveUntilItIsRevoked()
        {
            using (var connection = NewDatabase("PeopleToken"))
            {
                // The Superuser account exists after DbUpdate.
                var employeeId = new WcfEmployeeGetter(connection, "e.CustomerID = 'Superuser'").GetAll().Single().Id;
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // The last argument is the expiry (now plus 3600 seconds), read back through
                // Expires.
                var token = new WcfEmployeeToken(employeeId, now - 10, now - 10, now + 3600);
                var logInfo = new LogInfo(connection, employeeId, DateTime.UtcNow);
                var issued = Apply(new EmployeeTokenUpdater(token), logInfo).Single();
                Assert.Equal((LogActions.Added, (int?)employeeId), (issued.Action, issued.AffectedEmployeeId));

                var tokens = new EmployeeTokensDb(connection);
                // IsActiveToken matches the stored values: the same token with a later expiry is
                // not active.
                Assert.True(tokens.IsActiveToken(new WcfEmployeeToken(employeeId, now - 10, now - 10, now + 3600)));
                Assert.False(tokens.IsActiveToken(new WcfEmployeeToken(employeeId, now - 10, now - 10, now + 7200)));
                Assert.Equal(now + 3600, tokens.GetByEmployeeId(employeeId).Expires);

                // A token whose times all equal the current moment is logged as a deletion and
                // removes the stored token.
                var revoked = Apply(new EmployeeTokenUpdater(new WcfEmployeeToken(employeeId, now, now, now)), logInfo).Single();
                Assert.Equal(LogActions.Deleted, revoked.Action);
                Assert.False(tokens.IsActiveToken(token));
                Assert.Null(tokens.GetByEmployeeId(employeeId));
            }
        }

        [Fact]
        public void ProfileAndItsGrantingAreSavedAndLogged()
        {
            using (var connection = NewDatabase("PeopleGranting"))
            {
                // Employee 3 is only recorded as the logger.
                var logInfo = new LogInfo(connection, 3, DateTime.UtcNow);
                // The list mixes an allowed and a disallowed enum value with a status-set slot,
                // StatusSetBase + 1, that lies outside the enum.
                var profile = new WcfProfile
                {
                    Id = -1, Name = "Crib attendant",
                    Permissions = new[] { new WcfPermission(Permissions.ReadTool, true), new WcfPermission(Permissions.Update, false),
                        new WcfPermission((Permissions)(ProfilePermissions.StatusSetBase + 1), true) },
                };
                Assert.Equal(LogActions.Added, Apply(new ProfileUpdater(profile, true), logInfo).Single().Action);
                var stored = new WcfProfileGetter(connection).GetByPrimaryKey(profile.Id);
                // Only the two allowed entries come back as allowed, while the stored profile
                // still lists at least every enum permission.
                Assert.Equal(new[] { (int)Permissions.ReadTool, ProfilePermissions.StatusSetBase + 1 },
                    stored.Permissions.Where(p => p.Allowed).Select(p => (int)p.Task).OrderBy(p => p));
                Assert.True(stored.Permissions.Length >= Enum.GetValues(typeof(Permissions)).Length);

                var toolUser = new WcfProfileGetter(connection).FilterByActive().Single(p => p.Name == ProfilesTableFiller.ToolUserName);
                // Lets the new profile grant the ToolUser profile, which is logged as a change to
                // the granting profile.
                var granting = new WcfProfilesGrantingUpdate { ProfileId = profile.Id, ProfilesGranted = new WcfProfileGranted[] { new WcfProfileGranting { TargetProfileId = toolUser.Id } } };
                var logs = Apply(new ProfilesGrantingUpdater(granting, true), logInfo);
                Assert.Equal((LogActions.Changed, EventLogDataTypes.Profile, (int?)profile.Id), (logs.Single().Action, logs.Single().DataType, logs.Single().DataIDIs));
                Assert.Equal(new[] { toolUser.Id }, new ProfilesGrantingDb(connection).GetProfilesGrantingForId(profile.Id).Select(g => g.TargetProfileId));
                Assert.Contains(new ProfilesGrantingDb(connection).GetProfilesGrantingList(), g => g.GrantingProfileId == profile.Id && g.TargetProfileId == toolUser.Id);
                Assert.Equal(new[] { toolUser.Id }, new WcfProfileWithGrantablesGetter(connection).GetByPrimaryKey(profile.Id).GrantableProfiles.Select(g => g.TargetProfileId));

                var administrator = new WcfProfileGetter(connection).FilterByActive().Single(p => p.Name == ProfilesTableFiller.AdministratorName);
                // The Administrator profile's granting needs exactly one fix.
                // VerifyAndFixDefaultProfiles applies it, after which Administrator can grant
                // itself and no fix is left.
                var fixes = ProfilesTableFiller.GetUpdatesToProtectedProfilesGranting(new WcfProfileGetter(connection).FilterByActive(), new ProfilesGrantingDb(connection), new StringBuilder()).ToList();
                Assert.Equal(administrator.Id, fixes.Single().ProfileId);
                ToolControlService.Constants.ProfileDefaultChecker.VerifyAndFixDefaultProfiles(connection);
                Assert.Contains(administrator.Id, new ProfilesGrantingDb(connection).GetProfilesGrantingForId(administrator.Id).Select(g => g.TargetProfileId));
                Assert.Empty(ProfilesTableFiller.GetUpdatesToProtectedProfilesGranting(new WcfProfileGetter(connection).FilterByActive(), new ProfilesGrantingDb(connection), new StringBuilder()));

                // A protected default profile fails validation when renamed.
                Assert.NotEmpty(new ProfileUpdater(new WcfProfile { Id = administrator.Id, Name = "Renamed" }, true).Validate(logInfo));
                // Deletion keeps the row with Delete set, logs DataIDIs as null, and removes the
                // profile's granting rows.
                var deleted = Apply(new ProfileUpdater(new WcfProfile { Id = profile.Id, Name = profile.Name, Delete = true }, true), logInfo).Single();
                Assert.Equal((LogActions.Deleted, (int?)profile.Id, (int?)null), (deleted.Action, deleted.DataIDWas, deleted.DataIDIs));
                Assert.True(new WcfProfileGetter(connection).GetByPrimaryKey(profile.Id).Delete);
                Assert.Empty(new ProfilesGrantingDb(connection).GetProfilesGrantingForId(profile.Id));
            }
        }

        /// <summary>
        /// The legacy web service's own SQL reads the employees, access, badges and parameters the
        /// way this layer stores them.
        /// </summary>
        [Fact]
        public void LegacyWebServiceSqlReadsTheStoredEmployeesAndParameters()
        {
            using (var connection = NewDatabase("PeopleLegacySql"))
            {
                var update = new WcfEmployeeUpdate
                {
                    Employee = new WcfEmployee { Id = -1, CustomerId = "E-5", LastName = "Stone", Badge = "B-5", HomeLocationId = 1,
                        TemporaryBadge = new WcfTemporaryBadge { Badge = "T-5", EndTime = DateTime.UtcNow.AddDays(1) } },
                    EmployeeAccess = new WcfEmployeeAccess { ForcePwChange = true },
                };
                Apply(new EmployeeUpdater(update, true), new LogInfo(connection, -1, DateTime.UtcNow));
                // WebServiceDb reads the same tables through its own queries.
                var webServiceDb = new ToolControlService.LegacyWebService.WebServiceDb(connection);
                Assert.NotNull(webServiceDb.GetEmployeeByEmployeeNumber("WebService"));
                var employee = webServiceDb.GetEmployeeByEmployeeId(update.Employee.Id);
                Assert.Equal(("E-5", "B-5", true), (employee.EmployeeNumber, employee.BadgeNumber, employee.ForcePasswordChange));
                webServiceDb.GetMaintenaceTypes(out int calibration, out int inspection);
                // The two maintenance type IDs are 1 and 2, in either order.
                Assert.Equal(new[] { 1, 2 }, new[] { calibration, inspection }.OrderBy(i => i));
                // The titles are sorted on both sides because the two readers may return them in
                // different orders.
                Assert.Equal(new ServiceParametersDb(connection).GetUserDefinedFieldTitles().OrderBy(t => t), webServiceDb.GetUserDefinedFieldTitles().OrderBy(t => t));
            }
        }
    }
}
