/*
 * Tests the Service_Config view models against real databases through Screen, a minimal
 * IServiceConfigScreenManager that has its own overlay manager, error handler factory and
 * connection settings. The tests cover a connection test, database creation through a chain of
 * overlays, licence refresh, diagnostic check states, event log purging and legacy data import.
 * The ServiceKeysFolder fixture supplies the program data folder, and each test instance points
 * ProgramDataFolderOverride at it and restores the old value in Dispose. Some operations finish on
 * other threads, so tests poll the overlay or ProcessActive before asserting.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Threading;
using System.Transactions;
using BackEnd.Tests.Database;
using BackEnd.Tests.Events;
using BackEnd.Tests.Operations;
using Microsoft.Practices.Composite.Events;
using MigrationLegacyService;
using MigrationLegacyService.LegacyClasses;
using Service_Config.UserControls;
using ToolControlDatabase;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Update;
using ToolControlGUI.Diagnostics;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlOperations;
using ToolControlOperations.EventLog;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Xunit;

namespace BackEnd.Tests.ServiceConfig
{
    /// <summary>
    /// Shares a collection with other classes that set ProgramDataFolderOverride, so they never run
    /// at the same time.
    /// </summary>
    [Collection("Static state")]
    public class ServiceConfigTests : IClassFixture<ServiceKeysFolder>, IDisposable
    {
        private readonly string mOldOverride = FileTypesLocator.ProgramDataFolderOverride;
        private readonly string mData;

        public ServiceConfigTests(ServiceKeysFolder keys)
        {
            mData = keys.Data;
            FileTypesLocator.ProgramDataFolderOverride = mData;
        }

        public void Dispose()
        {
            FileTypesLocator.ProgramDataFolderOverride = mOldOverride;
        }

        private class Screen : IServiceConfigScreenManager
        {
            private readonly string mPassword;

            /// <summary>
            /// The password is kept apart from Preferences and only feeds DbConnectionString. It
            /// defaults to the sa password, and the user defaults to sa.
            /// </summary>
            public Screen(string database, string password = null, string user = "sa")
            {
                ErrorHandlerFactory = new ErrorHandlerFactory(this, HandlerType.Auto);
                Overlay = new OverlayManager(this);
                Preferences = new ServicePreferences { DatabaseServer = StandIn.Server, DatabaseName = database, DatabaseUser = user };
                mPassword = password ?? StandIn.SaPassword;
            }

            public ServicePreferences Preferences { get; }
            /// <summary>
            /// Rebuilt on each read from the current Preferences, so later changes to them take
            /// effect.
            /// </summary>
            public DbConnectionStringBuilder DbConnectionString =>
                DalFactory.CreateSqlDatabaseConnectionString(Preferences.DatabaseServer, Preferences.DatabaseName, Preferences.DatabaseUser, mPassword);
            public IEventAggregator EventManager { get; } = new EventAggregator();
            public IErrorHandlerFactory ErrorHandlerFactory { get; }
            public OverlayManager Overlay { get; }
            public string SystemIdentifier => "test";
        }

        /// <summary>
        /// Polls every 50 ms, up to 200 times (about 10 seconds), for an overlay of type T. The
        /// assert fails if some other overlay is still current.
        /// </summary>
        private static T WaitForOverlay<T>(Screen screen) where T : class
        {
            for (int i = 0; i < 200 && !(screen.Overlay.CurrentOverlay is T); i++)
            {
                Thread.Sleep(50);
            }
            return Assert.IsType<T>(screen.Overlay.CurrentOverlay);
        }

        [Fact]
        public void DatabaseTest_ReportsWrongPasswordAsConnectionFailure()
        {
            StandIn.NewDatabase("ConfigDbTest");

            // The same database is tried with a wrong and a right password. Only the wrong one
            // gives DBConnectionFailure.
            var refused = DatabaseVM.TestDbConnection(new Screen("ConfigDbTest", "wrong"), ConditionLocations.DiagnosticTestVM_DbConnectTest);
            var accepted = DatabaseVM.TestDbConnection(new Screen("ConfigDbTest"), ConditionLocations.DiagnosticTestVM_DbConnectTest);

            Assert.Equal(ConditionCodes.DBConnectionFailure, refused.Condition);
            Assert.Equal(ConditionCodes.NoError, accepted.Condition);
        }

        [Fact]
        public void CreateDatabase_MakesLoginUserAndTablesTheServiceLoginReaches()
        {
            using (var master = StandIn.Open("master"))
            {
                // The database is dropped first, so creation always starts from nothing.
                StandIn.Execute(master, "IF DB_ID(N'ConfigCreated') IS NOT NULL DROP DATABASE [ConfigCreated]");
            }
            // configsvc with Svc#pw1 is the service login that creation has to make. Preferences
            // carry its password in encrypted form, as the service reads it.
            var screen = new Screen("ConfigCreated", "Svc#pw1", "configsvc");
            screen.Preferences.DatabasePassword_V9_0_6_X = KeyManager.EncryptKey("Svc#pw1");
            var vm = new DatabaseCreateOverlayVM(screen);
            vm.Launch();
            // Launching asks two confirmations in turn, each answered yes.
            Assert.IsType<DialogOverlayVM>(screen.Overlay.CurrentOverlay).Answer(true);
            Assert.IsType<DialogOverlayVM>(screen.Overlay.CurrentOverlay).Answer(true);
            // Creation then asks for an administrator login, given here as sa with its password.
            var credentials = Assert.IsType<PasswordChangeOverlayVM>(screen.Overlay.CurrentOverlay);
            credentials.UserName = "sa";
            var password = new SecureString();
            foreach (var ch in StandIn.SaPassword)
            {
                password.AppendChar(ch);
            }
            credentials.SetPassword(password);
            credentials.Submit();
            // Creation runs in the background; ProcessActive is polled up to 400 × 50 ms, about 20
            // seconds.
            for (int i = 0; i < 400 && vm.ProcessActive; i++)
            {
                Thread.Sleep(50);
            }

            // On failure the status messages are printed as the assert message.
            Assert.True(vm.Success, string.Join("\n", vm.StatusMessages));
            // Connecting as the new service login proves that the login, user and tables all
            // exist, and that the seeded superuser is employee 1.
            using (var c = StandIn.Open("ConfigCreated", "configsvc", "Svc#pw1"))
            {
                Assert.Equal("Superuser", DbRows.Scalar(c, "SELECT CustomerID FROM Employees WHERE ID = 1"));
            }
        }

        [Fact]
        public void LicenceForThisInstallation_NeverValidates_AndRefreshIsOffered()
        {
            // A database with no licence starts in the error state.
            var vm = new LicensingVM(new Screen("ConfigLicence"));
            Assert.True(vm.IsLicenseError);
            var file = Path.Combine(mData, "offered.xml");
            // The file names this installation's id but carries a signature that the refresh
            // reports as invalid.
            XmlReaderSafe.WriteToXmlFile(new LicenseInfo { InstallationId = vm.LocalInstallationId, CustomerApiEnabled = true, Signature = "c2lnbmVk" }, file);

            vm.Refresh(file);

            // The status text is the code's name followed by its number in parentheses.
            Assert.Equal($"{ConditionCodes.License_Invalid} ({(int)ConditionCodes.License_Invalid})", vm.LicenseStatus);
            Assert.True(vm.IsLicenseError && vm.ImportFailed && vm.RefreshLicenseCommand.CanExecute(null));
        }

        /// <summary>The licence check hands on Success for a valid licence, the other checks NoError.</summary>
        [Fact]
        public void DiagnosticCheck_PassesOnNoErrorOrSuccess_FailsOnAnyOtherCondition()
        {
            // Each pair gives the condition the check returns and the state it must end in.
            // NoError and Success pass, and License_Invalid fails.
            foreach (var (code, state) in new[] { (ConditionCodes.NoError, DiagnosticsTestStateValues.TestPassed),
                (ConditionCodes.Success, DiagnosticsTestStateValues.TestPassed), (ConditionCodes.License_Invalid, DiagnosticsTestStateValues.TestFailed) })
            {
                var check = new DiagnosticTest("check", () => new ConditionInfo(code, ConditionLocations.DiagnosticTestVM_DbConnectTest));
                // RunTest returns a task, so Wait is needed before the state is read.
                check.RunTest().Wait();
                Assert.Equal(state, check.CurrentState);
            }
        }

        [Fact]
        public void EventLogPurge_ShowsCountAndDeletesOnlyEventsBeforeCutOff()
        {
            using (var c = EventsDatabase.Create("ConfigRetention"))
            {
                var db = new EventLogDb(c);
                // Two events fall before the cut-off set below and two after it.
                foreach (var time in new[] { new DateTime(2020, 3, 1), new DateTime(2023, 12, 30), new DateTime(2024, 1, 3), new DateTime(2024, 6, 1) })
                {
                    db.AddEventLog(new WcfEventLog { EventTime = time, Action = LogActions.ShutDown, DataType = EventLogDataTypes.None });
                }
                var screen = new Screen("ConfigRetention");
                var vm = new DataRetentionVM(screen) { EventLogPurgeMaxDate = new DateTime(2024, 1, 1) };

                vm.EventLogPurge.Execute(null);
                var dialog = Assert.IsType<DialogOverlayVM>(screen.Overlay.CurrentOverlay);
                // The confirmation dialog shows how many events would go, here 2.
                Assert.Contains("= 2)", dialog.Message);
                dialog.Answer(true);

                // The purge finishes off the test thread, so the result message is waited for. It
                // ends with the number deleted, and only the two later events remain.
                Assert.EndsWith("(2)", WaitForOverlay<MessageOverlayVM>(screen).Message);
                Assert.Equal(new[] { new DateTime(2024, 1, 3), new DateTime(2024, 6, 1) },
                    DbRows.Values<DateTime>(c, "SELECT EventTime FROM EventLog ORDER BY EventTime"));
            }
            // A database without the tables answers the count with a statement error.
            var bare = new Screen(StandIn.NewDatabase("ConfigRetentionBare"));
            // Here the message overlay is read straight away, without waiting.
            new DataRetentionVM(bare).EventLogPurge.Execute(null);
            Assert.StartsWith(nameof(ConditionCodes.DatabaseError), Assert.IsType<MessageOverlayVM>(bare.Overlay.CurrentOverlay).Message);
        }

        [Fact]
        public void LegacyImport_PutsMigratedEmployeesGroupsAndLocationsIntoDatabase()
        {
            var folder = Path.Combine(Path.GetTempPath(), "ConfigLegacyImport");
            // Any folder left from an earlier run is deleted so only the files written below are
            // imported.
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            var data = new LegacyServiceData
            {
                ServiceName = "Legacy site",
                // Zone 5 has no name, so it is skipped; what names it stays at the root.
                ZoneList = new List<Zone> { new Zone { Id = 4, Name = "North", Description = "north hall" }, new Zone { Id = 5, Name = "" } },
                EmployeeList = new List<Employee>
                {
                    new Employee { EmployeeId = 1, EmployeeNumber = "E-1", FirstName = "Ann", LastName = "Lee", BadgeNumber = "B1", ZoneId = 4, ImageUpdated = new DateTime(2021, 2, 3) },
                    new Employee { EmployeeId = 2, EmployeeNumber = "E-2", FirstName = "Gone", LastName = "Away", Deactivated = true },
                    new Employee { EmployeeId = 3, EmployeeNumber = "Superuser", FirstName = "Legacy", LastName = "Admin" },
                    new Employee { EmployeeId = 4, EmployeeNumber = "E-4", FirstName = "Bo", LastName = "Kim", ZoneId = 5 },
                },
                GroupList = new List<Group> { new Group { GroupId = 9, Name = "Line 1", ZoneId = 4 } },
                Employee_GroupList = new List<Employee_Group> { new Employee_Group { EmployeeId = 1, GroupId = 9, ProfileId = 1 } },
                ParentLocationList = new List<ParentLocation> { new ParentLocation { ParentId = 20, Location = "Bay", ZoneId = 4 } },
                ChildLocationList = new List<ChildLocation> { new ChildLocation { ChildId = 30, Location = "Drill", WorkOrderEntryEnabled = true } },
                ParentLocation_ChildLocationList = new List<ParentLocation_ChildLocation> { new ParentLocation_ChildLocation { ParentId = 20, ChildId = 30 } },
            };
            // Every list field left null is replaced by a new empty instance, so the data written
            // holds empty lists rather than nulls.
            foreach (var list in typeof(LegacyServiceData).GetFields().Where(f => f.GetValue(data) == null && f.FieldType != typeof(string)))
            {
                list.SetValue(data, Activator.CreateInstance(list.FieldType));
            }
            Serializer.WriteToFiles(data.ServiceName, data, folder);
            Directory.CreateDirectory(Path.Combine(folder, "EmployeeImages"));
            // The image is named by the legacy employee id 1 and must arrive under that employee's
            // new id.
            File.WriteAllText(Path.Combine(folder, "EmployeeImages", "1.jpg"), "Ann's photo");

            using (var c = EventsDatabase.Create("ConfigLegacyImport"))
            {
                var screen = new Screen("ConfigLegacyImport");
                var importer = new LegacyImporter(screen);
                // Under Mono the service's status cannot be read (ServiceController), so the import
                // runs here the way the importer's worker runs it once the service is stopped.
                const BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Instance;
                // The import options and the folder path are private fields, set here as the
                // importer's own setup would set them.
                typeof(LegacyImporter).GetField("mImportOptions", hidden).SetValue(importer, new LegacyImporter.ImportOptions());
                typeof(LegacyImporter).GetField("mImportDirectoryPath", hidden).SetValue(importer, folder);
                // The connection opens inside the scope and enlists in it. Complete commits the
                // import, and leaving without it rolls everything back.
                using (var scope = new TransactionScope())
                using (var conn = DalFactory.GetDbConnection(screen.DbConnectionString))
                {
                    conn.Open();
                    // The import reads the data back from the files just written, so serialization
                    // is exercised as well.
                    typeof(LegacyImporter).GetMethod("ExecuteImporter", hidden).Invoke(importer, new object[] { Serializer.ReadFromFiles(folder), new LogInfo(conn, 1, DateTime.UtcNow) });
                    scope.Complete();
                }
                typeof(LegacyImporter).GetMethod("FinishProcessWithServiceRestart", hidden).Invoke(importer, new object[] { true });

                Assert.True(importer.Success);
                // Employee E-1 keeps its last name and badge and gets the location imported from
                // zone 4 as its home.
                var zoneId = DbRows.Scalar(c, "SELECT ID FROM Locations WHERE Name = 'North'");
                var ann = DbRows.Query(c, "SELECT e.ID, e.LastName, b.Badge, e.HomeLocationId FROM Employees e JOIN Badges b ON b.EmployeeId = e.ID WHERE e.CustomerId = 'E-1'",
                    r => (Id: r.GetInt32(0), Name: r.GetString(1), Badge: r.GetString(2), Home: r.GetValue(3))).Single();
                Assert.Equal(("Lee", "B1", zoneId), (ann.Name, ann.Badge, ann.Home));
                // Employee E-4 named zone 5, which had no name and was skipped, so its home is the
                // root location.
                Assert.Equal(EventLog.ROOT_LOCATION_ID, DbRows.Scalar(c, "SELECT HomeLocationId FROM Employees WHERE CustomerId = 'E-4'"));
                // Neither the deactivated employee nor the legacy employee numbered Superuser is
                // imported.
                Assert.Equal(0, Convert.ToInt32(DbRows.Scalar(c, "SELECT COUNT(*) FROM Employees WHERE FirstName IN ('Gone', 'Legacy')")));
                // The group membership now uses E-1's new employee id.
                Assert.Equal(ann.Id, DbRows.Scalar(c, "SELECT eg.EmployeeId FROM EmployeesGroups eg JOIN Groups g ON g.ID = eg.GroupId WHERE g.Name = 'Line 1'"));
                // A parent location gets a template named after it with " Template" added.
                Assert.Equal("Bay Template", DbRows.Scalar(c, "SELECT t.Name FROM Locations l JOIN LocationTemplates t ON t.ID = l.TemplateId WHERE l.Name = 'Bay'"));
                // The photo is looked up where FileTypesLocator places an employee image for the
                // new id and the legacy image time.
                var photo = new WcfFileTransferRequest { Type = FileTypes.EmployeeImage, TypeIndex = ann.Id, TimeStampTicks = new DateTime(2021, 2, 3).Ticks };
                Assert.Equal("Ann's photo", File.ReadAllText(new FileTypesLocator(photo, null, true).FullPath));
                // The importer leaves a mapping file in the import folder.
                Assert.True(File.Exists(Path.Combine(folder, Serializer.EMPLOYEE_MAPPING_FILE_NAME)));
            }
        }
    }
}
