/*
 * Runs the service's background work against a real SQL Server database. StartedService, shared by
 * every test in the class through IClassFixture, builds and seeds a fresh database, points SMTP at
 * a local sink and starts a Mediator. Each test then sets off one background path (notification
 * mail, status-request filtering, SMTP sign-in, scheduled reports, device offline detection,
 * temporary file cleanup) and watches the sink, the database or the file system for the result.
 * The "Static state" collection keeps these tests from running in parallel with other tests in
 * that collection. Private manager fields are reached by reflection through Field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Threading;
using BackEnd.Tests.Database;
using Common.Timers;
using ToolControlDatabase;
using ToolControlDatabase.Update;
using ToolControlOperations;
using ToolControlService;
using ToolControlService.UpdateManagers;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Events;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using ToolControlSystem.Wcf.Reports;
using Xunit;

namespace BackEnd.Tests.Background
{
    /// <summary>
    /// The service as started: a database made by DbUpdater with a crib under the organisation, a
    /// device there, a wrench issued to Ada, mail going to the local SMTP sink; then the Mediator,
    /// initialised.
    /// </summary>
    public class StartedService : IDisposable
    {
        /// <summary>
        /// The seeded Devices row and the heartbeat test's Connect call both use this serial.
        /// </summary>
        public const string Serial = "BG-0001";
        public readonly SmtpSink Sink = new SmtpSink();
        public readonly Mediator Mediator;
        /// <summary>
        /// Ids of the seeded rows, assigned once in the constructor.
        /// </summary>
        public readonly int Crib, Wrench, DeviceTool, Ada, Bob, Cy;
        /// <summary>
        /// A temporary folder unique to this fixture, used as the program data folder and deleted
        /// in Dispose.
        /// </summary>
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "Background_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured during field initialisation, before the constructor changes the override, so
        /// Dispose can put it back.
        /// </summary>
        private readonly string mOldOverride = FileTypesLocator.ProgramDataFolderOverride;

        public StartedService()
        {
            FileTypesLocator.ProgramDataFolderOverride = mFolder;
            ServiceKeyManager.MakeNewAsymmetricKeys();
            var database = StandIn.NewDatabase("BackgroundService");
            var connectionString = DalFactory.CreateSqlDatabaseConnectionString(StandIn.Server, database, "sa", StandIn.SaPassword);
            // DbUpdater builds the schema that the inserts below rely on.
            new DbUpdater(connectionString).DbUpdate();
            using (var c = DalFactory.GetDbConnection(connectionString))
            {
                c.Open();
                // Appends a SCOPE_IDENTITY select, so each insert returns its new identity as an
                // int.
                int Add(string sql, params object[] p) => Convert.ToInt32(DbRows.Scalar(c, sql + "; SELECT CAST(SCOPE_IDENTITY() AS INT)", p));
                // Inserts a master tool, then a tool with Crib as both home and device location.
                // Crib is read when the function runs, so it must be set before the first call.
                int Tool(string partNumber, string description)
                {
                    var master = Add("INSERT INTO MasterTools (PartNumber, Description) VALUES (@p, @d)", "@p", partNumber, "@d", description);
                    return Add("INSERT INTO Tools (MasterToolID, HomeLocationID, DeviceLocationID) VALUES (@m, @l, @l)", "@m", master, "@l", Crib);
                }
                int Employee(string first, string last) => Add("INSERT INTO Employees (CustomerID, FirstName, LastName, Email, HomeLocationID) VALUES (@c, @f, @l, @m, 1)",
                    "@c", first.ToUpperInvariant(), "@f", first, "@l", last, "@m", first.ToLowerInvariant() + "@example.com");

                Crib = Add("INSERT INTO Locations (LocationType, Name, CustomerID, Deactivated) VALUES (@t, N'Crib North', N'CN-1', 0)", "@t", LocationTypes.ToolCrib);
                // Closure rows link location 1 to the crib at depth 1 and the crib to itself at
                // depth 0, which places the crib under location 1.
                DbRows.Execute(c, "INSERT INTO LocationsClosure (Ancestor, Descendant, Depth) VALUES (1, @l, 1), (@l, @l, 0)", "@l", Crib);
                Wrench = Tool("PN-100", "Torque wrench");
                DeviceTool = Tool("PN-CRIB", "Crib cabinet");
                // Registers the device: its serial, Crib as its inventory location, and DeviceTool
                // as its cabinet tool.
                DbRows.Execute(c, "INSERT INTO Devices (SerialNumber, InventoryLocationID, ToolID) VALUES (@s, @l, @t)", "@s", Serial, "@l", Crib, "@t", DeviceTool);
                Ada = Employee("Ada", "Lovelace");
                Bob = Employee("Bob", "Builder");
                Cy = Employee("Cy", "Young");
                // The wrench is issued to Ada at Crib, so issued-tools reports for Crib include
                // it; the tool also serves as its own logging tool.
                DbRows.Execute(c, "INSERT INTO IssuedTools (ToolID, LoggingToolID, EmployeeID, IssuedTime, LocationID) VALUES (@t, @t, @e, @time, @l)",
                    "@t", Wrench, "@e", Ada, "@time", new DateTime(2024, 3, 1, 12, 0, 0), "@l", Crib);
                var parameters = new ServiceParametersDb(c);
                // The sink's port is stored in ValueLong next to the host name.
                parameters.Set(new ServiceParameter { Name = ParameterNamesService.SmtpHostName.ToString(), ValueText = "127.0.0.1", ValueLong = Sink.Port, ValueBoolean = false });
                parameters.Set(new ServiceParameter { Name = ParameterNamesService.SmtpFromName.ToString(), ValueText = "Tool service" });
                parameters.Set(new ServiceParameter { Name = ParameterNamesService.SmtpFromAddress.ToString(), ValueText = "service@example.com" });
            }

            // The database password is stored encrypted through KeyManager.
            Mediator = new Mediator(new ServicePreferences
            {
                DatabaseServer = StandIn.Server, DatabaseName = database, DatabaseUser = "sa", DatabaseUseWindowsAuthentication = false,
                DatabasePassword_V9_0_6_X = KeyManager.EncryptKey(StandIn.SaPassword),
            }, true);
            // Waits up to 120 seconds for the mediator to initialise; the fixture fails if it does
            // not.
            Assert.True(SpinWait.SpinUntil(() => Mediator.Initialized, TimeSpan.FromSeconds(120)));
        }

        public void Dispose()
        {
            // Clears the static mediator that the heartbeat test sets, before the mediator is
            // disposed.
            SystemService.mMediator = null;
            Mediator.Dispose();
            Sink.Dispose();
            FileTypesLocator.ProgramDataFolderOverride = mOldOverride;
            Directory.Delete(mFolder, true);
        }
    }

    [Collection("Static state")]
    public class BackgroundTests : IClassFixture<StartedService>
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(90);
        private readonly StartedService mService;

        public BackgroundTests(StartedService service)
        {
            mService = service;
        }

        /// <summary>
        /// A Failed status event at the crib must be mailed to Ada, whose notification covers
        /// location 1, the crib's parent.
        /// </summary>
        [Fact]
        public void EventMatchingANotificationIsMailedToItsRecipient()
        {
            mService.Mediator.ExecuteUpdater(new NotificationServiceUpdater(new WcfNotificationUpdate { LocationId = 1, StatusTypeId = (int)ToolStatuses.Failed, EmployeeId = mService.Ada }),
                mService.Ada);
            // The event is reported by Bob, with the crib as both source location and device.
            mService.Mediator.ReportEventLogs(new List<WcfEventLog>
            {
                new WcfEventLog { EventTime = DateTime.UtcNow, Action = LogActions.DisplayConnected, DataType = EventLogDataTypes.Status, DataIDIs = (int)ToolStatuses.Failed,
                                  ToolId = mService.Wrench, EmployeeId = mService.Bob, LocationSourceID = mService.Crib, DeviceID = mService.Crib },
            });

            var mail = mService.Sink.WaitFor("ada@example.com", Wait);
            Assert.NotNull(mail);
            Assert.Equal(new[] { "ada@example.com" }, mail.To);
            Assert.Equal(GUIStrings.ToolControlSystemNotification, mail.Subject);
            // The expected line joins the employee name, the part number and description, the
            // location name with its customer id, and the status.
            Assert.Contains(" Bob Builder. Tool-PN-100/Torque wrench. Device-Crib North (CN-1). Status-Failed", mail.Text);
        }

        /// <summary>
        /// Requests from online devices are held by the manager, and each request from an offline
        /// device produces its own mail to Cy.
        /// </summary>
        [Fact]
        public void StatusRequestsWaitOnlyForTheirOwnOnlineDeviceAndAreMailedOncePerOfflineDevice()
        {
            mService.Mediator.ExecuteUpdater(new NotificationServiceUpdater(new WcfNotificationUpdate { LocationId = 1, StatusTypeId = (int)ToolStatuses.Missing, EmployeeId = mService.Cy }),
                mService.Ada);
            WcfEventLog Request(int device, int employee) => new WcfEventLog { EventTime = DateTime.UtcNow, Action = LogActions.StatusRequestByID, DataType = EventLogDataTypes.Status,
                DataIDIs = (int)ToolStatuses.Missing, ToolId = mService.Wrench, EmployeeId = employee, LocationSourceID = mService.Crib, DeviceID = device };
            // A fresh NotificationsManager, so its private pending list holds only this test's
            // requests.
            var manager = new NotificationsManager(mService.Mediator);

            // Devices 901 and 902 are on line, 903 and 904 are not.
            manager.FilterStatusChangeRequests(new List<WcfEventLog> { Request(901, mService.Ada), Request(902, mService.Ada), Request(903, mService.Bob), Request(904, mService.Bob) },
                new[] { 901, 902 });

            // The online requests wait in the private list in arrival order, first 901 and then
            // 902.
            Assert.Equal(new[] { 901, 902 }, ((List<WcfEventLog>)Field(manager, "mPendingStatusRequestEventsFromOnlineDevice")).Select(e => (int)e.DeviceID));
            // Expects two mails, one for each offline device. Each mail has exactly one "Status-"
            // entry, so the two requests are never combined.
            for (int i = 0; i < 2; i++)
            {
                var text = mService.Sink.WaitFor("cy@example.com", Wait)?.Text;
                Assert.Single(Regex.Matches(text ?? "", "Status-"));
                Assert.Contains(" Bob Builder. Tool-PN-100/Torque wrench.", text);
            }
        }

        [Fact]
        public void MailSettingsWithAUserNameSignInWithoutSslAndWithoutOneDoNot()
        {
            void Save(string user, string password) => mService.Mediator.ExecuteUpdater(new ServiceParameterServiceUpdater(new WcfServiceParameters { SmtpParams = new SmtpParameters
                { HostName = "127.0.0.1", HostPort = mService.Sink.Port, FromAddress = "service@example.com", FromName = "Tool service", UserName = user } }, password), mService.Ada);

            Save("tools", KeyManager.EncryptKey("mail-pw"));
            mService.Mediator.EmailManager.SendEmail("Signed in", "With a user name", new[] { "smtp@example.com" });
            // The sink reports the sign-in as user and password joined by a space. The stored
            // password was encrypted, and the expected value shows it in plain text.
            Assert.Equal("tools mail-pw", mService.Sink.WaitFor("smtp@example.com", Wait)?.Auth);

            // Clearing the user name and password means the next mail must arrive without any
            // sign-in.
            Save(null, null);
            mService.Mediator.EmailManager.SendEmail("Plain", "Without one", new[] { "smtp@example.com" });
            var mail = mService.Sink.WaitFor("smtp@example.com", Wait);
            Assert.Equal(("Plain", null), (mail?.Subject, mail?.Auth));
        }

        [Fact]
        public void DueScheduledReportIsRenderedAndMailedOnceAndItsNextTimeMovesOn()
        {
            // Saves a daily issued-tools report for the crib, mailed to Bob and first due the
            // given number of seconds from now.
            void Save(string description, int dueInSeconds, ReportAttachmentTypes type) => mService.Mediator.ExecuteUpdater(new ScheduledReportServiceUpdater(new WcfScheduledReport
            {
                Description = description, ReportStandardId = ReportTypes.IssuedTools, LocationId = mService.Crib, DestEmployeeId = mService.Bob, AttachmentType = type,
                DateTimeFormat = "en-US", Language = Languages.English, TimeZoneId = "UTC", FirstRunTime = DateTime.UtcNow.AddSeconds(dueInSeconds),
                Frequency = ReportScheduleFrequency.Daily, RepeatEvery = 1,
            }), mService.Ada);

            Save("Issued at Crib North", 20, ReportAttachmentTypes.HTML);
            var mail = mService.Sink.WaitFor("bob@example.com", Wait);
            Assert.NotNull(mail);
            Assert.Equal("Issued at Crib North", mail.Subject);
            // The attachment header is in the raw data, and the text carries the table row of the
            // issued wrench.
            Assert.Contains("content-disposition: attachment; filename=", mail.Data);
            Assert.Contains("<td>PN-100</td><td>Torque wrench</td>", mail.Text);

            // Saving another schedule recomputes the queue; the first one's slot is behind it now.
            Save("Issued again", 40, ReportAttachmentTypes.MIMEHTML);
            // The next mail must be the new schedule's; the first schedule, being daily, is not
            // due again during the test.
            mail = mService.Sink.WaitFor("bob@example.com", Wait);
            Assert.NotNull(mail);
            Assert.Equal("Issued again", mail.Subject);
            Assert.Contains("<td>PN-100</td><td>Torque wrench</td>", mail.Text);
        }

        /// <summary>
        /// A device connects through a faked callback channel. Faulting the channel marks the
        /// device offline, and forcing the manager's timer shows the change logged once in
        /// EventLog.
        /// </summary>
        [Fact]
        public void DeviceWhoseHeartbeatStopsGoesOfflineAndTheChangeIsLogged()
        {
            // SystemService reads this static mediator; Dispose clears it again.
            SystemService.mMediator = mService.Mediator;
            var channel = new DeviceChannel();
            using (var c = StandIn.Open("BackgroundService"))
            {
                // Counts RetrievedAtEdge status rows on the device's cabinet tool, the mark of
                // being offline.
                int OfflineStatus() => Convert.ToInt32(DbRows.Scalar(c, "SELECT COUNT(*) FROM ToolStatus WHERE ToolID = @t AND StatusID = @s",
                    "@t", mService.DeviceTool, "@s", WcfEventLog.EventType.RetrievedAtEdge));
                // Connect runs inside an OperationContext built on the proxy, so the service can
                // take it as the device's callback channel. The finally block clears the context
                // again on this thread.
                OperationContext.Current = new OperationContext((IContextChannel)channel.GetTransparentProxy());
                try
                {
                    var device = new SystemService();
                    device.Connect(StartedService.Serial, "9.6.6.0508");
                    Assert.Equal("9.6.6.0508", device.HeartBeat().SoftwareVersion);
                }
                finally
                {
                    OperationContext.Current = null;
                }
                // No offline mark may exist while the channel is open.
                Assert.Equal(0, OfflineStatus());

                // The device stops its heartbeat and WCF faults its session.
                channel.Fault();
                // Fault calls the handlers directly on this thread, so the mark is already there
                // when Fault returns.
                Assert.Equal(1, OfflineStatus());

                // The manager logs a change once it has lasted ONLINE_OFFLINE_WAIT_MAX_MINUTES (2),
                // checked by its one-minute timer: the pending change is set back 3 minutes and the
                // timer run now.
                var manager = Field(mService.Mediator, "mDeviceOnlineMgr");
                // Maps each device serial to the time its offline change became pending.
                var pending = (Dictionary<string, DateTime>)Field(manager, "mDevicesGoingOffline");
                // Edits are made under the manager's own lock object, the same one its timer uses.
                lock (Field(manager, "mLockObject"))
                {
                    pending[StartedService.Serial] = pending[StartedService.Serial].AddMinutes(-3);
                    // A serial number whose device is gone does not keep the others from being logged.
                    pending["BG-GONE"] = pending[StartedService.Serial];
                }
                ((OneShotTimer)Field(manager, "mDevicesOnlineOfflineTimer")).Start(0);

                // An offline change is logged as a DisplayConnected event for the cabinet tool,
                // with source location Crib and parent location 1.
                const string logged = "SELECT COUNT(*) FROM EventLog WHERE ActionID = @a AND DataType = @d AND DataIDIs = @s AND ToolID = @t AND LocationSourceID = @l AND ParentSourceID = 1";
                Assert.True(SpinWait.SpinUntil(() => Convert.ToInt32(DbRows.Scalar(c, logged, "@a", LogActions.DisplayConnected, "@d", EventLogDataTypes.Status,
                    "@s", WcfEventLog.EventType.RetrievedAtEdge, "@t", mService.DeviceTool, "@l", mService.Crib)) == 1, Wait));
            }
        }

        /// <summary>
        /// Publishing a date change must delete the transfer file that is two days old and keep the
        /// new one.
        /// </summary>
        [Fact]
        public void DateChangeRemovesTransferFilesOlderThanADay()
        {
            Directory.CreateDirectory(FileTypesLocator.TemporaryFileDir);
            var old = Path.Combine(FileTypesLocator.TemporaryFileDir, "old.part");
            var recent = Path.Combine(FileTypesLocator.TemporaryFileDir, "recent.part");
            File.WriteAllText(old, "old");
            File.WriteAllText(recent, "recent");
            // Both creation and write times are set two days back, so the file is old by either
            // measure.
            File.SetCreationTimeUtc(old, DateTime.UtcNow.AddDays(-2));
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-2));

            // The assertions follow right after Publish with no waiting, so the files must already
            // be gone when Publish returns.
            mService.Mediator.ServiceEventAggregator.GetEvent<DateChangedEvent>().Publish(DateTime.Today);

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
        }

        /// <summary>
        /// Finds only non-public instance fields declared on the runtime type itself; a private
        /// field of a base class is not found, and GetValue then fails on null.
        /// </summary>
        private static object Field(object owner, string name) => owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        /// <summary>
        /// The callback channel WCF gives the service for a connected device: open and taking
        /// callbacks until WCF faults it because the device no longer answers.
        /// </summary>
        private class DeviceChannel : RealProxy, IRemotingTypeInfo
        {
            /// <summary>
            /// Starts as an empty delegate, so Fault can call it with no null check, even when
            /// nothing has subscribed.
            /// </summary>
            private EventHandler mFaulted = delegate { };
            private CommunicationState mState = CommunicationState.Opened;

            public DeviceChannel() : base(typeof(IContextChannel))
            {
            }

            public string TypeName { get; set; }

            /// <summary>
            /// Allows casts to any interface, so the transparent proxy can pass as IContextChannel
            /// and the interfaces it inherits.
            /// </summary>
            public bool CanCastTo(Type type, object o) => type.IsInterface;

            public void Fault()
            {
                mState = CommunicationState.Faulted;
                mFaulted(GetTransparentProxy(), EventArgs.Empty);
            }

            /// <summary>
            /// Answers every call with default(T) for value types and null otherwise. Only Faulted
            /// subscriptions and State are handled; every other member does nothing.
            /// </summary>
            public override IMessage Invoke(IMessage message)
            {
                var call = (IMethodCallMessage)message;
                var type = ((MethodInfo)call.MethodBase).ReturnType;
                var result = type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
                switch (call.MethodName)
                {
                    case "add_Faulted":
                        mFaulted += (EventHandler)call.Args[0];
                        break;
                    case "remove_Faulted":
                        mFaulted -= (EventHandler)call.Args[0];
                        break;
                    case "get_State":
                        result = mState;
                        break;
                }
                // Returns the result with no out arguments, using the caller's call context.
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
        }
    }
}
