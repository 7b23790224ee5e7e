/*
 * Tests the legacy web service, ExternalCommunicationService, against a live Mediator. The
 * LegacyService fixture builds the Mediator on its own database and data folder, waits until it is
 * initialized, and puts it in the static fields that SystemService and
 * ExternalCommunicationService read. Dispose clears those fields again. Box creates a device
 * location that tests save tools under. Connect registers a Device proxy as that device's callback
 * channel, so tool changes pushed to the box can be recorded and held back. The tests call the
 * legacy methods and check the results against rows written straight to the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using BackEnd.Tests.Database;
using BackEnd.Tests.Locations;
using BackEnd.Tests.Service;
using BackEnd.Tests.Tools;
using ToolControlDatabase;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlDatabase.UpdateManagers;
using ToolControlService;
using ToolControlService.LegacyWebService;
using ToolControlService.UpdateManagers;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Xunit;

namespace BackEnd.Tests.Legacy
{
    /// <summary>
    /// The service's Mediator, built and initialized as the host builds it, on a database of its own
    /// (DbUpdater), set where the legacy web service and SystemService read it.
    /// </summary>
    public sealed class LegacyService : IDisposable
    {
        /// <summary>
        /// The current override is kept so Dispose can put it back after pointing it at the
        /// fixture's data folder.
        /// </summary>
        private readonly string mOldOverride = FileTypesLocator.ProgramDataFolderOverride;
        private readonly ServiceDataFolder mFolder = new ServiceDataFolder();
        private readonly Mediator mMediator;

        public LegacyService()
        {
            Db = new ToolDatabase("LegacyWebService");
            FileTypesLocator.ProgramDataFolderOverride = mFolder.Data;
            // The Mediator connects as sa with the password the data folder holds in encrypted
            // form.
            mMediator = new Mediator(new ServicePreferences { DatabaseServer = StandIn.Server, DatabaseName = "LegacyWebService", DatabaseUser = "sa",
                DatabasePassword_V9_0_6_X = mFolder.EncryptedPassword });
            // Polls Initialized for up to two minutes; the fixture fails if the Mediator has not
            // finished by then.
            Assert.True(SpinWait.SpinUntil(() => mMediator.Initialized, TimeSpan.FromMinutes(2)));
            // Both services read the same static field, so every test class using them shares this
            // Mediator.
            SystemService.mMediator = ExternalCommunicationService.Mediator = mMediator;
            Service = new ExternalCommunicationService();
        }

        internal ToolDatabase Db { get; }
        public ExternalCommunicationService Service { get; }

        /// <summary>A box (a device joined under the organisation, which holds the default config).</summary>
        public int Box(string serialNumber)
        {
            // The device is joined under location 1, and its InventoryLocationId is returned as
            // the box's location id.
            LocationDatabase.Run(Db.Connection, new DeviceUpdater(new WcfDeviceUpdate { Device = new WcfDevice { SerialNumber = serialNumber }, ParentLocationId = 1 },
                string.Empty, null, true));
            return new WcfDeviceGetter(Db.Connection).GetByPrimaryKey(serialNumber).InventoryLocationId;
        }

        /// <summary>The box's device connected to the service, as its join does.</summary>
        public Device Connect(string serialNumber)
        {
            var device = new Device();
            // Registering inside a scope whose channel is the proxy makes the Mediator take the
            // proxy as this device's callback channel.
            using (new OperationContextScope((IContextChannel)device.GetTransparentProxy()))
            {
                var wcfDevice = new WcfDeviceGetter(Db.Connection).GetByPrimaryKey(serialNumber);
                mMediator.RegisterDeviceChannel(wcfDevice, new WcfLocationGetter(Db.Connection).GetByPrimaryKey(wcfDevice.InventoryLocationId));
            }
            return device;
        }

        /// <summary>
        /// A device's callback channel (under Mono a WCF operation context hands its channel out as
        /// the callback channel): records the tool changes it is sent.
        /// </summary>
        public class Device : RealProxy, IRemotingTypeInfo
        {
            /// <summary>
            /// Collects every tool change sent to the device, in the order the calls arrive.
            /// </summary>
            public readonly List<WcfToolChangeUpdate> ToolChanges = new List<WcfToolChangeUpdate>();
            /// <summary>Reset, the device holds a tool change until it is set again.</summary>
            public readonly ManualResetEventSlim Free = new ManualResetEventSlim(true);

            public Device() : base(typeof(IDeviceServiceCallback))
            {
            }

            public string TypeName { get; set; }

            /// <summary>
            /// Lets the proxy be cast to the callback interface and to IContextChannel or any
            /// interface it inherits, as OperationContextScope needs.
            /// </summary>
            public bool CanCastTo(Type type, object o) => type == typeof(IDeviceServiceCallback) || type.IsAssignableFrom(typeof(IContextChannel));

            public override IMessage Invoke(IMessage message)
            {
                var call = (IMethodCallMessage)message;
                if (call.MethodName == nameof(IDeviceServiceCallback.OnToolChangeUpdate))
                {
                    // Blocks while Free is reset, so a tool change sent to a busy box waits here.
                    Free.Wait();
                    ToolChanges.AddRange((List<WcfToolChangeUpdate>)call.Args[0]);
                }
                // get_State answers Opened so the channel looks usable; every other call returns
                // null.
                var result = call.MethodName == "get_State" ? (object)CommunicationState.Opened : null;
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
        }

        public void Dispose()
        {
            mMediator.Dispose();
            // Clears the shared static fields before the database and data folder are disposed.
            SystemService.mMediator = ExternalCommunicationService.Mediator = null;
            FileTypesLocator.ProgramDataFolderOverride = mOldOverride;
            Db.Dispose();
            mFolder.Dispose();
        }
    }

    /// <summary>
    /// Tests in the same xUnit collection do not run in parallel, which keeps the shared static
    /// fields set by the fixture stable.
    /// </summary>
    [Collection("Static state")]
    public class LegacyWebServiceTests : IClassFixture<LegacyService>
    {
        private readonly LegacyService mService;
        private readonly ExternalCommunicationService mLegacy;

        public LegacyWebServiceTests(LegacyService service)
        {
            mService = service;
            mLegacy = service.Service;
        }

        [Fact]
        public void BoxesAreListedAndReadBySerialNumberWithTheConfigTheyInherit()
        {
            mService.Box("T21LA001");

            Assert.Contains("T21LA001", mLegacy.GetBoxSerialNumbersInSystem());
            var box = mLegacy.GetBoxFromSerialNumber("T21LA001");
            Assert.Equal(("T21LA001", "T21LA001", -1), (box.SerialNumber, box.BoxName, box.EmployeeId));
            // None of these values are set on the box, so they come from the config it inherits.
            Assert.Equal((true, 5.0, "CloseOnly", 75), (box.AutoLogoutEnabled, box.AutoLogoutTime, box.AuditImages, box.ImageQuality));
        }

        [Fact]
        public void BlankSerialNumberGivesNoBox()
        {
            // A serial number of only whitespace returns null instead of throwing.
            Assert.Null(mLegacy.GetBoxFromSerialNumber(" "));
        }

        [Fact]
        public void ToolsInABoxAreListedWithoutTheDeactivatedOnes()
        {
            var box = mService.Box("T21LA002");
            var db = mService.Db;
            int kept = db.SaveTool(db.PartMaster, "L-KEPT", box);
            int dropped = db.SaveTool(db.PartMaster, "L-DROPPED", box);
            // One tool is deactivated, and the other gets a User01 value, which the service
            // reports with the label "User Defined 1".
            DbRows.Execute(db.Connection, "UPDATE Tools SET Deactivated = 1 WHERE ID = @id", "@id", dropped);
            DbRows.Execute(db.Connection, "UPDATE Tools SET User01 = N'Cal lab' WHERE ID = @id", "@id", kept);

            var tools = mLegacy.GetToolsInBox("T21LA002");
            Assert.DoesNotContain(tools, t => t.ToolId == dropped);
            var tool = tools.Single(t => t.ToolId == kept);
            // Part number and tool name come from the part master the tool was saved with.
            Assert.Equal((kept, "T21LA002", "TW-50", "Torque wrench", "L-KEPT"), (tool.ToolId, tool.SerialNumber, tool.PartNumber, tool.ToolName, tool.Tag));
            Assert.Equal(("User Defined 1", "Cal lab"), (tool.UserDefinedFields.Single().UserDefinedLabel, tool.UserDefinedFields.Single().UserDefinedValue));
        }

        [Fact]
        public void ToolUpdateChangesTheMasterToolAndReachesTheBoxOnlyWhenTheBoxIsConnected()
        {
            var box = mService.Box("T21LA003");
            int id = mService.Db.SaveTool(mService.Db.KitMaster, "L-UPDATE", box);
            var tool = mLegacy.GetTool(id, "T21LA003");
            tool.PartNumber = "KIT-2";
            tool.UserDefinedFields = new[] { new AtcUserDefinedField { UserDefinedLabel = "User Defined 1", UserDefinedValue = "Cal lab" } };

            // With no connected device, the update is refused and the part number stays as it was.
            Assert.False(mLegacy.AnonymousUpdateTool(tool));
            Assert.Equal("KIT-1", mLegacy.GetTool(id, "T21LA003").PartNumber);

            var device = mService.Connect("T21LA003");
            Assert.True(mLegacy.AnonymousUpdateTool(tool));
            Assert.Equal("KIT-2", mLegacy.GetTool(id, "T21LA003").PartNumber);
            // The connected box is sent one change carrying the user-defined value as User01.
            Assert.Equal((id, "Cal lab"), (device.ToolChanges.Single().ToolID, device.ToolChanges.Single().ToolChange.User01));
        }

        [Fact]
        public void ToolDueDatesKeepToTheirOwnMaintenanceTypeWhenTheCalibrationTypeIsNotSet()
        {
            var db = mService.Db;
            int id = db.SaveTool(db.PartMaster, "L-DUE", mService.Box("T21LA006"));
            var due = new DateTime(2030, 1, 2);
            // Adds a due date for maintenance type 2, then renames the parameter that names the
            // calibration type so that it is not set.
            DbRows.Execute(db.Connection, "INSERT INTO ToolMaintenance (ToolID, MasterMaintenanceID, DueDate) VALUES (@t, 2, @d)", "@t", id, "@d", due);
            const string rename = "UPDATE Parameters SET Name = @to WHERE Name = @from";
            var calibration = ParameterNamesService.MaintenanceTypeDueDateID.ToString();
            DbRows.Execute(db.Connection, rename, "@to", "Unset", "@from", calibration);
            try
            {
                var tool = mLegacy.GetTool(id, "T21LA006");
                // The due date is reported only as the inspection date, and the calibration date
                // stays null.
                Assert.Equal(((DateTime?)null, (DateTime?)due), (tool.CalibrationDueDate, tool.InspectionDueDate));
            }
            finally
            {
                // The rename is undone in finally because the fixture database is shared by the
                // other tests in the class.
                DbRows.Execute(db.Connection, rename, "@to", calibration, "@from", "Unset");
            }
        }

        [Fact]
        public void ToolUpdateWaitsWhileTheBoxIsBusyWithAnother()
        {
            var box = mService.Box("T21LA005");
            var tools = new[] { "L-BUSY-1", "L-BUSY-2" }.Select(tag => mLegacy.GetTool(mService.Db.SaveTool(mService.Db.KitMaster, tag, box), "T21LA005")).ToList();
            var device = mService.Connect("T21LA005");
            // Holding Free makes the first tool change block inside the device while the second
            // update starts.
            device.Free.Reset();
            var updates = tools.Select(tool => Task.Run(() => mLegacy.AnonymousUpdateTool(tool))).ToArray();
            Thread.Sleep(2000);
            // Released after two seconds; both updates must still succeed, so the second one
            // waited instead of failing.
            device.Free.Set();

            Assert.Equal(new[] { true, true }, updates.Select(u => u.Result));
            Assert.Equal(2, device.ToolChanges.Count);
        }

        [Fact]
        public void IssuedToolsOfABoxCarryTheEmployeeAndWorkOrder()
        {
            var box = mService.Box("T21LA004");
            var db = mService.Db;
            int tool = db.SaveTool(db.PartMaster, "L-ISSUED", box);
            // Issues the tool to the fixture's employee with a work order through the same updater
            // the service uses.
            db.Run(new ToolServiceUpdater(new List<WcfToolUpdate> { new WcfToolUpdate { ToolID = tool, UpdateIssuedTool = true,
                IssuedTool = new WcfIssuedTool { EmployeeId = ToolDatabase.Employee, IssuedTime = DateTime.UtcNow, Quantity = 1, WorkOrder = "WO-L4" } } }, box, db.UdfCache));

            var issued = mLegacy.GetIssuedTools("T21LA004").Single();
            Assert.Equal((tool, "T21LA004", ToolDatabase.Employee, "WO-L4"), (issued.ToolId, issued.SerialNumber, issued.EmployeeId, issued.WorkOrder));
            // A null serial number lists issued tools across all boxes.
            Assert.Contains(mLegacy.GetIssuedTools(null), t => t.ToolId == tool);
        }

        [Fact]
        public void EmployeesAddedAndUpdatedThroughTheServiceAreReadBack()
        {
            var added = new AtcEmployee { EmployeeNumber = "L-100", FirstName = "Lee", LastName = "Legacy", BadgeNumber = "B-L100", ForcePasswordChange = true };
            mLegacy.AnonymousAddEmployees(new[] { added, new AtcEmployee { EmployeeNumber = "L-101", FirstName = "No last name" } });

            var read = mLegacy.GetEmployeeByEmployeeNumber("L-100");
            Assert.Equal(("Lee", "Legacy", "B-L100", true), (read.FirstName, read.LastName, read.BadgeNumber, read.ForcePasswordChange));
            // The employee with no last name was not stored.
            Assert.Null(mLegacy.GetEmployeeByEmployeeNumber("L-101"));
            // An employee number already in use fails the add, and the call says so.
            Assert.Null(mLegacy.AnonymousAddEmployees(new[] { new AtcEmployee { EmployeeNumber = "L-100", LastName = "Twice" } }));

            read.Email = "lee@example.com";
            read.Title = "Inspector";
            read.ForcePasswordChange = false;
            // The update returns true, and the changes are read back by EmployeeId.
            Assert.True(mLegacy.AnonymousUpdateEmployee(read));
            var updated = mLegacy.GetEmployee(read.EmployeeId);
            Assert.Equal(("lee@example.com", "Inspector", false), (updated.Email, updated.Title, updated.ForcePasswordChange));
            Assert.Contains(mLegacy.GetEmployees(false), e => e.EmployeeNumber == "L-100");
        }

        [Fact]
        public void LogEventsBetweenTwoTimesAreFilteredByAction()
        {
            var from = new DateTime(2001, 2, 3, 4, 0, 0, DateTimeKind.Utc);
            var events = new EventLogDb(mService.Db.Connection);
            // Events at 1, 2, 3 and 90 minutes after the start; only 1 and 3 are DisplayConnected
            // inside the hour.
            foreach (var (minutes, action) in new[] { (1, LogActions.DisplayConnected), (2, LogActions.ShutDown), (3, LogActions.DisplayConnected), (90, LogActions.DisplayConnected) })
            {
                events.AddEventLog(new WcfEventLog { EventTime = from.AddMinutes(minutes), Action = action, WorkOrder = "WO-" + minutes });
            }

            // This method takes local times, so the UTC window is converted; the other call below
            // takes UTC.
            var read = mLegacy.GetFilteredLogEventsByDate(from.ToLocalTime(), from.AddHours(1).ToLocalTime(), new[] { (int)LogActions.DisplayConnected });
            Assert.Equal(new[] { "WO-1", "WO-3" }, read.OrderBy(e => e.EventTime).Select(e => e.WorkOrder));
            // Without the action filter, all three events inside the hour come back, and the one
            // at 90 minutes is left out.
            Assert.Equal(3, mLegacy.GetLogEventsByUtcDates(from, from.AddHours(1)).Length);
        }
    }
}
