/*
 * Drives SystemService the way devices and admin consoles use it. Each test registers a device
 * location through the shared fixture, opens DeviceClient sessions, calls service operations, and
 * then checks replies, fault codes, callbacks raised on other sessions and rows read back through
 * the database getters and file managers. Some setup runs updaters straight through the fixture's
 * Mediator as the fixture employee, so data exists before a device connects. Because one fixture
 * and its database serve every test in the class, rows written by one test stay for the next, and
 * each test works under serial numbers no other test adds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using ToolControlDatabase;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlService;
using ToolControlService.FileManagement;
using ToolControlService.UpdateManagers;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Xunit;

namespace BackEnd.Tests.Device
{
    /// <summary>
    /// What devices do through SystemService over its net.tcp endpoint; refusals are read on
    /// sessions without callbacks.
    /// </summary>
    [Collection("Static state")]
    public class DeviceServiceTests : IClassFixture<DeviceServiceFixture>
    {
        /// <summary>
        /// Every connecting device reports this version; Connect requires the server to answer with
        /// the same string.
        /// </summary>
        private const string Version = "9.6.6.0508";
        /// <summary>
        /// One fixture instance is shared by all tests in the class, along with its database and
        /// mediator.
        /// </summary>
        private readonly DeviceServiceFixture mService;

        public DeviceServiceTests(DeviceServiceFixture service)
        {
            mService = service;
        }

        /// <summary>
        /// Runs the call and requires a FaultException&lt;CustomFault&gt;, then returns the
        /// condition code inside its detail. If there is no exception, or a different one,
        /// Assert.Throws fails the test.
        /// </summary>
        private static ConditionCodes Refusal(Action call) => Assert.Throws<FaultException<CustomFault>>(call).Detail.Condition.Condition;

        /// <summary>
        /// Creates a durable master tool through the master-tool updater as the fixture employee.
        /// Id -1 marks it as new, and the id is read back from the same object once the update has
        /// run; callers use it as MasterToolID.
        /// </summary>
        private int MasterTool(string partNumber)
        {
            var master = new WcfMasterTool { Id = -1, PartNumber = partNumber, Description = partNumber, IssueBehavior = IssueBehavior.Durable, IssueUnit = mService.UnitId };
            mService.Mediator.ExecuteUpdater(new MasterToolServiceUpdater(new List<WcfMasterToolUpdate> { new WcfMasterToolUpdate(master, new int[0]) },
                mService.Mediator.UserDefinedFieldCache), mService.EmployeeId);
            return master.Id;
        }

        /// <summary>
        /// Opens a session with the client's default setting, unlike the `false` sessions used for
        /// refusals, and connects it under a serial that AddDevice must already have registered.
        /// The caller owns and disposes the returned client.
        /// </summary>
        private DeviceClient Connect(string serialNumber)
        {
            var device = new DeviceClient(mService);
            Assert.Equal(Version, device.Service.Connect(serialNumber, Version).SoftwareVersion);
            return device;
        }

        [Fact]
        public void JoiningIsRefusedWithoutALicenceAfterTheCredentialAndVersionChecks()
        {
            // This session never connects, so every call below runs without a device or a login
            // behind it.
            using (var client = new DeviceClient(mService, false))
            {
                var s = client.Service;
                // A malformed serial is refused with ValidationFailed even though the badge is
                // valid.
                Assert.Equal(ConditionCodes.ValidationFailed, Refusal(() => s.JoinServiceStart("X1", Version, 0, DeviceServiceFixture.Badge, null)));
                // A well-formed serial with an unknown badge is refused for the credential, not
                // for the licence.
                Assert.Equal(ConditionCodes.EmployeeInvalidCredentials, Refusal(() => s.JoinServiceStart("Z99AA000", Version, 0, "no-such-badge", null)));
                // An older software version is not refused: the reply names location 1, the
                // fixture employee and the server's Version string.
                var older = s.JoinServiceStart("D24AA009", "9.6.5.0001", 0, DeviceServiceFixture.Badge, null);
                Assert.Equal((1, mService.EmployeeId, Version), (older.JoiningLocationId, older.JoiningEmployeeId, older.ConnectionInfo.SoftwareVersion));

                // With the current version and valid credentials, both the badge and the
                // user-name/password forms reach LicenseNotFound.
                Assert.Equal(ConditionCodes.LicenseNotFound, Refusal(() => s.JoinServiceStart("Z99AA000", Version, 0, DeviceServiceFixture.Badge, null)));
                Assert.Equal(ConditionCodes.LicenseNotFound, Refusal(() => s.JoinServiceStart("D24AA009", Version, (int)CredentialTypes.UserNamePassword,
                    DeviceServiceFixture.UserName, DeviceServiceFixture.Password)));
                // Neither the refused joins nor the older-version join left a Devices row for
                // these serials.
                Assert.Equal(0, mService.Count("SELECT COUNT(*) FROM Devices WHERE SerialNumber IN (N'Z99AA000', N'D24AA009')"));
                // Later join steps need a passed join first, so on this session they fail with
                // EmployeeNotLoggedIn.
                Assert.Equal(ConditionCodes.EmployeeNotLoggedIn, Refusal(() => s.JoinServiceMerge(true)));
                Assert.Equal(ConditionCodes.EmployeeNotLoggedIn, Refusal(() => s.SyncSubLocations(new WcfDeviceSubLocationSyncInfo())));
            }
        }

        [Fact]
        public void DeactivatedDeviceIsRefusedAndItsSessionHasNoLocation()
        {
            // AddDevice returns the id of the location registered for the serial.
            var location = mService.AddDevice("T24CA009");
            using (var c = mService.Open())
            {
                // The location is deactivated with SQL directly, outside the service.
                DbRows.Execute(c, "UPDATE Locations SET Deactivated = 1 WHERE ID = @l", "@l", location);
            }
            using (var device = new DeviceClient(mService, false))
            {
                // Connect is refused, so the session never gets a location, and LogIn then fails
                // with LocationIdMustBeSet before the badge is looked at.
                Assert.Equal(ConditionCodes.DeviceHasBeenDeactivated, Refusal(() => device.Service.Connect("T24CA009", Version)));
                Assert.Equal(ConditionCodes.LocationIdMustBeSet, Refusal(() => device.Service.LogIn(0, DeviceServiceFixture.Badge, null)));
            }
        }

        [Fact]
        public void ToolCribSeatIsRefusedWithoutALicenceAndNoSessionReachesTheDevice()
        {
            // The crib's location id is the seat that the console asks for.
            var crib = mService.AddDevice("Z24AA001");
            using (var device = Connect("Z24AA001"))
            using (var console = new DeviceClient(mService, false))
            {
                var seat = console.Service;
                // The admin login succeeds, so the seat refusal that follows is about the licence
                // alone.
                Assert.Equal(AuthenticationResult.Success, seat.AdminLogIn(DeviceServiceFixture.UserName, DeviceServiceFixture.Password, null));
                Assert.Equal(ConditionCodes.kLicenseNotFoundForToolCribSeat, Refusal(() => seat.SeatAttendantLoginRequest(crib)));
                // With no seat login in place, the later seat requests each fail with the generic
                // Exception code.
                Assert.Equal(ConditionCodes.Exception, Refusal(() => seat.SeatSessionStartRequest(mService.EmployeeId, null, null, null, "WO-1")));
                Assert.Equal(ConditionCodes.Exception, Refusal(() => seat.SeatSessionCompleteRequest(null)));
                Assert.Equal(ConditionCodes.Exception, Refusal(() => seat.SeatAttendantLogoutRequest()));
                // A round trip on the device session before its callbacks are checked, so that
                // nothing named OnSeat has reached the device.
                device.Service.HeartBeat();
                Assert.DoesNotContain(device.Callbacks.Names(), n => n.StartsWith("OnSeat"));
            }
        }

        /// <summary>
        /// SyncSubLocations and JoinServiceMerge need a passed join (so a licence); their updates
        /// are run here as they run them.
        /// </summary>
        [Fact]
        public void JoinedToolCribSyncsItsSubLocationsAndMergingDeactivatesThemAndAbandonsItsTools()
        {
            var crib = mService.AddDevice("Z24AA002");
            var udf = mService.Mediator.UserDefinedFieldCache;
            // Builds a fresh request on each call, holding one shelf tagged "SH-A" under the crib
            // with local id 1. The updater writes results into these objects, so the two syncs
            // need separate instances.
            WcfDeviceSubLocationSyncInfo SubLocations() => new WcfDeviceSubLocationSyncInfo { LocationId = crib, SubLocations = new List<WcfDeviceSubLocation> { new WcfDeviceSubLocation
                { LocalLocationId = 1, LocationUpdate = new WcfLocationUpdate { Location = new WcfLocation(LocationTypes.Shelf) { Name = "Shelf A", Tag = "SH-A" }, ParentId = crib } } } };
            // This request is kept so the created shelf's id can be read from its LocationUpdate
            // afterwards.
            var synced = SubLocations();
            // A new tool (id -1) is homed at the crib and placed there, quantity 1.
            var tool = new WcfToolUpdate { ToolID = -1, Tool = new WcfTool(-1) { MasterToolID = MasterTool("SH-1"), HomeLocationID = crib, DeviceLocationID = crib, Quantity = 1 } };
            // The sub-location sync and the tool update run together in one ExecuteUpdater batch.
            mService.Mediator.ExecuteUpdater(new List<IServiceUpdateManager> { new DeviceSubLocationSyncServiceUpdater(synced, udf),
                new ToolServiceUpdater(new List<WcfToolUpdate> { tool }, crib, udf) }, mService.EmployeeId);
            var again = SubLocations();
            // Syncing the same tag a second time sets TagConflict on the repeated entry.
            mService.Mediator.ExecuteUpdater(new DeviceSubLocationSyncServiceUpdater(again, udf), mService.EmployeeId);
            Assert.True(again.SubLocations[0].TagConflict);
            var shelf = synced.SubLocations[0].LocationUpdate;
            WcfLocation location;
            using (var c = mService.Open())
            {
                // The crib's current row is read so that the update below carries all its other
                // fields unchanged.
                location = new WcfLocationGetter(c).GetByPrimaryKey(crib);
            }
            location.Deactivated = true;

            // Abandoning the crib's tools and deactivating its sub-locations run in one batch.
            // With OperateOnSubLocationsOnly set, the Deactivated flag reaches the shelf but not
            // the crib itself.
            mService.Mediator.ExecuteUpdater(new List<IServiceUpdateManager> { new ToolAbandonServiceUpdater(crib, true, udf),
                new LocationServiceUpdater(new WcfLocationUpdate { Location = location, OperateOnSubLocationsOnly = true }, udf) }, mService.EmployeeId);

            using (var c = mService.Open())
            {
                var locations = new WcfLocationGetter(c);
                // The expected pair is (true, false): the shelf is deactivated and the crib stays
                // active.
                Assert.Equal((true, false), (locations.GetByPrimaryKey(shelf.Location.Id).Deactivated, locations.GetByPrimaryKey(crib).Deactivated));
                var abandoned = new WcfToolGetter(c).GetByPrimaryKey(tool.ToolID);
                // The abandoned tool is deactivated and its device location becomes 1.
                Assert.Equal((true, 1), (abandoned.Deactivated, abandoned.DeviceLocationID));
            }
        }

        [Fact]
        public void DeviceSyncsPartNumbersToolsDrawersPocketsAndSettingsAndReceivesPendingUpdates()
        {
            const string serial = "T24CA001";
            var location = mService.AddDevice(serial);
            using (var device = Connect(serial))
            {
                var s = device.Service;
                Assert.Equal(Version, s.HeartBeat().SoftwareVersion);
                // The Connect or HeartBeat call has stamped LastConnect on the device row.
                Assert.Equal(1, mService.Count("SELECT COUNT(*) FROM Devices WHERE SerialNumber = @s AND LastConnect IS NOT NULL", "@s", serial));
                var unit = new WcfUnit { Id = -1, CustomText = new WcfCustomText { en = "Pair" } };
                // A unit created on the server side with Id -1 gets its id written back, and the
                // connected device receives it in an OnUnitUpdated callback.
                mService.Mediator.ExecuteUpdater(new UnitServiceUpdater(unit), mService.EmployeeId);
                Assert.Equal(unit.Id, ((WcfUnit)device.Callbacks.Wait("OnUnitUpdated")[0]).Id);

                var part = new WcfNewToolMasterInfo { PartNumber = "TW-50", Description = "Torque wrench", IssueBehavior = IssueBehavior.Durable, UnitsId = unit.Id };
                // Syncing a part number creates a master tool and a default tool; the default
                // tool's MasterIdDefault equals the master tool's id.
                var synced = s.SyncDevicePartNumbers(new List<WcfNewToolMasterInfo> { part }).Single();
                Assert.Equal(("TW-50", synced.ServiceDefaultTool.MasterIdDefault), (synced.MasterToolUpdate.MasterTool.PartNumber, synced.MasterToolUpdate.MasterTool.Id));
                // Syncing the same part number again returns the same default tool id instead of
                // adding another one.
                Assert.Equal(synced.ServiceDefaultTool.Id, s.SyncDevicePartNumbers(new List<WcfNewToolMasterInfo> { part }).Single().ServiceDefaultTool.Id);
                // A second default tool under the same master brings the count for the two part
                // numbers to 2.
                s.AddDefaultTool(new WcfDefaultTool(-1, "TW-60", "Torque wrench 60", synced.ServiceDefaultTool.MasterIdDefault, IssueBehavior.Durable));
                Assert.Equal(2, mService.Count("SELECT COUNT(*) FROM DefaultTools WHERE PartNumber IN (N'TW-50', N'TW-60')"));

                // UpdateTools returns the updates with the server-assigned ToolID filled in.
                var tool = s.UpdateTools(new List<WcfToolUpdate> { new WcfToolUpdate { ToolID = -1,
                    Tool = new WcfTool(-1) { MasterToolID = synced.ServiceDefaultTool.MasterIdDefault, HomeLocationID = location, DeviceLocationID = location, Quantity = 1, Tag = "T-1" } } }).Single().ToolID;
                Assert.Equal(("T-1", location), (s.GetToolUpdate(tool).Tool.Tag, s.GetToolUpdate(tool).Tool.DeviceLocationID));
                s.ToolResponsibilityUpdateComplete(tool);
                // The completion callback carries the tool id first and its location second; the
                // filter skips callbacks for other tools.
                Assert.Equal(location, device.Callbacks.Wait("OnToolResponsibilityUpdateComplete", a => (int)a[0] == tool)[1]);

                // Drawer 1 gets two bytes of data and one pocket with an ROI at (10, 5), 40 by 20.
                var drawer = new WcfDeviceDrawerSyncInfo { DeviceLocationID = location, Drawer = 1, DrawerData = new WcfDrawerData { DrawerNumber = 1, Data = new byte[] { 1, 2 } },
                    PocketInfo = new List<WcfPocketSyncData> { new WcfPocketSyncData { Pocket = new WcfPocket(), Roi = new WcfRoi { X = 10, Y = 5, Width = 40, Height = 20 } } } };
                // The returned pocket data carries the assigned pocket and ROI ids; it is reused
                // to move the ROI's X from 10 to 15.
                var pocket = s.SyncDeviceDrawer(drawer, mService.EmployeeId).Single();
                pocket.Roi.X = 15;
                s.UpdateDrawerRois(new WcfDeviceDrawerSyncInfo { DeviceLocationID = location, Drawer = 1, PocketInfo = new List<WcfPocketSyncData> { pocket } });
                // A second pocket in drawer 2 points at the same ROI id, so both pockets share one
                // ROI.
                var second = s.UpdatePocket(new WcfPocket { DeviceLocationID = location, Drawer = 2, ROIID = pocket.Roi.ID });
                s.UpdatePocketSignatures(new List<WcfPocketSignature> { new WcfPocketSignature { PocketID = pocket.Pocket.ID, Signature = new byte[] { 9, 8 } } });
                // This drawer data names no device location; the read at 190 finds it under the
                // session's device.
                s.UpdateDrawerData(new WcfDrawerData { DrawerNumber = 2, Data = new byte[] { 3 } });
                s.BackupDeviceParameters(new List<WcfParameter> { new WcfParameter { Name = "Volume", Value = "7" } });
                s.DeviceUpdate(new WcfDeviceUpdate { Device = new WcfDevice { SerialNumber = serial, InventoryLocationId = location, DetectionTolerance = 4, SoftwareVersion = Version } });
                // The filter on DetectionTolerance 4 picks this update out from any earlier
                // OnDeviceUpdated callbacks.
                Assert.Equal(location, ((WcfDeviceUpdate)device.Callbacks.Wait("OnDeviceUpdated", a => ((WcfDeviceUpdate)a[0]).Device.DetectionTolerance == 4)[0]).Device.InventoryLocationId);

                // Queued updates for the location are drained first, so the count that follows
                // must be zero.
                mService.WaitForPendingUpdates(location);
                Assert.Equal(0, mService.Count("SELECT COUNT(*) FROM PendingUpdates WHERE LocationId = @l", "@l", location));
                using (var c = mService.Open())
                {
                    // The pockets come back in drawer order, 1 then 2, both on the first pocket's
                    // ROI.
                    Assert.Equal(new[] { (1, pocket.Roi.ID), (2, pocket.Roi.ID) }, new WcfPocketGetter(c).FilterByDeviceLocation(location).Select(p => (p.Drawer, p.ROIID)));
                    // The second pocket got a higher id than the first.
                    Assert.True(second.ID > pocket.Pocket.ID);
                    Assert.Equal(15, new WcfRoiGetter(c).GetByPrimaryKey(pocket.Roi.ID).X);
                    Assert.Equal(new byte[] { 9, 8 }, new PocketSignatureFileMgr(c, true).GetAllForDevice(location).Single().Signature);
                    // The data lengths are 2 bytes for drawer 1 and 1 byte for drawer 2.
                    Assert.Equal(new[] { (1, 2), (2, 1) }, new DrawerDataFileMgr(c).GetAllForDevice(location).Select(d => (d.DrawerNumber, d.Data.Length)));
                    Assert.Equal("7", new DeviceParametersFileMgr(c).GetAllForDevice(location).Single(p => p.Name == "Volume").Value);
                    Assert.Equal(4, new WcfDeviceGetter(c).GetByPrimaryKey(serial).DetectionTolerance);
                }
            }
        }

        [Fact]
        public void DeviceEventLogsSessionsAndBatteriesAreStoredAndReachTheAdmins()
        {
            const string serial = "T24CA002";
            var location = mService.AddDevice(serial);
            // The admin session needs callbacks so that it can wait for the broadcast event logs.
            using (var admin = new DeviceClient(mService))
            using (var device = Connect(serial))
            {
                // AdminConnect registers this session as a console that receives admin callbacks.
                admin.Service.AdminConnect("console", Version);
                var time = new DateTime(2024, 5, 6, 7, 8, 9);
                device.Service.ReportEventLog(new List<WcfEventLog> { new WcfEventLog { EventTime = time, Action = LogActions.ShutDown, DataType = EventLogDataTypes.Location,
                    DataIDIs = location, DeviceID = location, Data = "Drawer 3 left open" } });
                device.Service.ReportSession(new WcfSession { SessionID = 7, SerialNumber = serial });
                device.Service.ReportBatteryStatus(new List<WcfBattery> { new WcfBattery { BatteryNumber = 1, ChargePercent = 80, TimeReported = time } });

                // Waits for an OnEventLogsUpdated callback that contains this entry, and skips any
                // other batches.
                var logs = (WcfEventLog[])admin.Callbacks.Wait("OnEventLogsUpdated", a => ((WcfEventLog[])a[0]).Any(l => l.Data == "Drawer 3 left open"))[0];
                Assert.Equal((LogActions.ShutDown, time), (logs[0].Action, logs[0].EventTime));
                Assert.Equal(1, mService.Count("SELECT COUNT(*) FROM EventLog WHERE Data = N'Drawer 3 left open' AND DeviceID = @l", "@l", location));
                using (var c = mService.Open())
                {
                    // The session is stored under the device's location and its own session id, 7.
                    Assert.Equal(serial, new SessionDb(c).GetFromIndex(location, 7).SerialNumber);
                    Assert.Equal(80, new BatteryDb(c).GetListOfAllForLocation(location).Single().ChargePercent);
                }
                // The device that reported the log receives no OnEventLogsUpdated callback. This
                // is checked after the admin's callback has arrived.
                Assert.DoesNotContain("OnEventLogsUpdated", device.Callbacks.Names());
            }
        }

        [Fact]
        public void FileTransferRequestedByAnAdminReachesTheDeviceAndItsCompletionTheAdmin()
        {
            const string serial = "T24CA003";
            var location = mService.AddDevice(serial);
            using (var admin = new DeviceClient(mService))
            using (var device = Connect(serial))
            {
                admin.Service.AdminConnect("console", Version);
                Assert.Equal(AuthenticationResult.Success, admin.Service.AdminLogIn(DeviceServiceFixture.UserName, DeviceServiceFixture.Password, null));
                // The device's pending updates are drained before the transfer is requested.
                mService.WaitForPendingUpdates(location);

                var request = admin.Service.DeviceFileTransferRequest(new WcfFileTransferRequest { Type = FileTypes.DevicePush, FileName = "log.zip" }, location);
                // The server fills in the serial number of the target location on the request.
                Assert.Equal(serial, request.SerialNumber);
                // The request reaches the device as an OnFileTransferRequest callback with the
                // same file name.
                var asked = (WcfFileTransferRequest)device.Callbacks.Wait("OnFileTransferRequest")[0];
                Assert.Equal("log.zip", asked.FileName);

                device.Service.FileTransferComplete(asked);
                // The completion reported by the device comes back to the admin as
                // OnFileTransferComplete.
                Assert.Equal("log.zip", ((WcfFileTransferRequest)admin.Callbacks.Wait("OnFileTransferComplete")[0]).FileName);
            }
        }

        [Fact]
        public void DropOffKioskTakesToolsThroughPickUpDeliveryReceiptConfirmationAndCompletion()
        {
            const string serial = "D24AA001";
            var kiosk = mService.AddDevice(serial);
            int emp = mService.EmployeeId;
            // A new tool at location 1 is tagged T-DROP. A second update then issues it to the
            // fixture employee, so it can be dropped off.
            var toolUpdate = new WcfToolUpdate { ToolID = -1, Tool = new WcfTool(-1) { MasterToolID = MasterTool("DR-1"), HomeLocationID = 1, DeviceLocationID = 1, Quantity = 1, Tag = "T-DROP" } };
            mService.Mediator.ExecuteUpdater(new ToolServiceUpdater(new List<WcfToolUpdate> { toolUpdate }, 1, mService.Mediator.UserDefinedFieldCache), emp);
            int tool = toolUpdate.ToolID;
            mService.Mediator.ExecuteUpdater(new ToolServiceUpdater(new List<WcfToolUpdate> { new WcfToolUpdate { ToolID = tool, UpdateIssuedTool = true,
                IssuedTool = new WcfIssuedTool { EmployeeId = emp, IssuedTime = DateTime.UtcNow, Quantity = 1 } } }, 1, mService.Mediator.UserDefinedFieldCache), emp);
            // A personal tool owned by the same employee becomes a second drop-off candidate.
            var personal = new WcfPersonalTool { Id = -1, OwnerId = emp, Description = "Own drill", Statuses = new ToolStatuses[0] };
            mService.Mediator.ExecuteUpdater(new PersonalToolServiceUpdater(personal, false), emp);

            using (var device = Connect(serial))
            {
                var s = device.Service;
                Assert.Equal(kiosk, s.GetKioskInfo().DeviceLocation.Id);
                // Logs in with credential type 0 and the badge. Permissions is indexed by the
                // Permissions enum value.
                var login = s.LogIn(0, DeviceServiceFixture.Badge, null);
                Assert.Equal(emp, login.Employee.Id);
                Assert.True(login.Permissions[(int)Permissions.CreateCompleteToolSessions]);
                // The fixture employee is the only one listed with issued tools.
                Assert.Equal(new[] { emp }, s.GetEmployeesWithIssuedTools().Select(e => e.Id));
                Assert.Equal(new[] { personal.Id }, s.GetPersonalToolDropOffCandidatesList(emp).Select(p => p.Id));
                Assert.True(s.ValidateAvailableTag("BAG-1"));

                // Both tools are dropped off under tag BAG-1. The returned in-process records
                // supply the ids used by the pick-up and later steps.
                var dropped = s.DropOffTools(new List<int> { tool }, new List<int> { personal.Id }, 3, null, "BAG-1");
                // The bag looked up by its tag links to both tools and is the only bag waiting for
                // pick-up.
                var bag = s.TrackingBagGet("BAG-1");
                Assert.Equal(new[] { tool }, s.GetToolsByTrackingId(bag.Id).Select(t => t.Tool.ID));
                Assert.Equal(new[] { personal.Id }, s.PersonalToolsGetByTrackingId(bag.Id).Select(p => p.Id));
                Assert.Equal(new[] { bag.Id }, s.TrackingBagPickupListGet().Select(b => b.Id));
                var inProcess = s.ToolsInProcessWithToolFilterByLocationId(kiosk);
                // Entries in the kiosk's in-process list carry either toolDisplay or
                // personalToolDisplay, so each list is split by which one is set.
                Assert.Equal(new[] { tool }, inProcess.Where(t => t.toolDisplay != null).Select(t => t.toolDisplay.Tool.ID));
                Assert.Equal(new[] { personal.Id }, inProcess.Where(t => t.personalToolDisplay != null).Select(t => t.personalToolDisplay.Id));
                using (var plain = new DeviceClient(mService, false))
                {
                    // The same tag check on a session that has not connected fails with
                    // ValidationFailed.
                    Assert.Equal(ConditionCodes.ValidationFailed, Refusal(() => plain.Service.ValidateAvailableTag("BAG-1")));
                }

                s.PickUpTools(dropped.Select(d => d.Id).ToList(), null);
                // After pick-up, no bag is waiting for pick-up.
                Assert.Empty(s.TrackingBagPickupListGet());
                var delivering = s.DeliveringTools(new List<int> { tool }, new List<int> { personal.Id }, emp, emp, 1, true);
                // Delivering returns the same in-process records as the drop-off, compared without
                // regard to order.
                Assert.Equal(dropped.Select(d => d.Id).OrderBy(i => i), delivering.Select(d => d.Id).OrderBy(i => i));
                // Both records now have location 1 as their destination.
                Assert.Equal(2, s.ToolsInProcessFilterByDestLocationId(1).Count);
                s.ToolsWaitingToBeReceived(5, emp, delivering.Select(d => d.Id).ToList());
                // Waiting to be received sets compartment 5 on both records.
                Assert.Equal(new int?[] { 5, 5 }, s.ToolsInProcessFilterByLocationIdOrDestLocationId(1).Select(t => t.Compartment));
                s.ReceiveTools(new List<int> { tool }, new List<int> { personal.Id });
                // Receiving the tools leaves nothing in process at the kiosk.
                Assert.Empty(s.ToolsInProcessFilterByLocationIdOrDestLocationId(kiosk));

                // A second cycle runs for the tool alone, under a new tag, through pick-up,
                // confirmation and completion.
                var again = s.DropOffTools(new List<int> { tool }, null, 1, null, "BAG-2");
                s.PickUpTools(again.Select(d => d.Id).ToList(), null);
                s.ConfirmTools(again.Select(d => d.Id).ToList(), null, null);
                s.CompleteToolProcesses(new List<int> { tool }, null, true);
                s.LogOut();
                var saw = new WcfPersonalTool { Id = -1, OwnerId = emp, Description = "Own saw", Statuses = new ToolStatuses[0] };
                // PersonalToolUpdate is still accepted after LogOut and returns the new tool with
                // a positive id.
                Assert.True(s.PersonalToolUpdate(new List<WcfPersonalTool> { saw }, false, emp).Single().Id > 0);
                using (var c = mService.Open())
                {
                    // Completing the process removed the tool's in-process record.
                    Assert.Null(new WcfToolInProcessGetter(c).GetByToolId(tool));
                    // The tool stays issued to the employee and is no longer in transit.
                    Assert.Equal((emp, false), (new IssuedToolDb(c).GetById(tool).EmployeeId.Value, new IssuedToolDb(c).GetById(tool).InTransit));
                    // Only this tool's history is read. Its seven entries cover both cycles in
                    // order, and each cycle starts with ReadyForPickup.
                    Assert.Equal(new[] { ToolStatuses.ReadyForPickup, ToolStatuses.ChargingIn, ToolStatuses.ChargingIn, ToolStatuses.ReceivedWaiting, ToolStatuses.ReadyForPickup, ToolStatuses.ChargingIn,
                        ToolStatuses.Received }, new WcfToolProcessHistoryGetter(c).FilterByToolId(tool).Select(h => h.Status).ToArray());
                }
            }
        }
    }
}
