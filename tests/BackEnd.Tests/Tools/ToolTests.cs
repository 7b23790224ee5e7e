/*
 * Integration tests that give each test a fresh database through ToolDatabase. Changes go through
 * the service updaters in the same validate-then-apply order the service uses, and results are
 * read back through getters, raw SQL counts and the legacy web service. ToolDatabase's constructor
 * upgrades the schema, then saves a unit, a part master tool and a kit master tool holding the
 * part master. Most tests build on those ids. Updaters given Id or ToolID -1 create rows, and the
 * tests read the new key back from the same object after the update runs.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using BackEnd.Tests.Database;
using ToolControlDatabase;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlDatabase.UpdateManagers;
using ToolControlDatabase.UserDefinedFields;
using ToolControlService.UpdateManagers;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Xunit;

namespace BackEnd.Tests.Tools
{
    /// <summary>
    /// A database of the test's own (DbUpdater on the SQL Server stand-in) with a unit, a kit
    /// master tool holding a part master tool, and updates run as the service runs them.
    /// </summary>
    internal sealed class ToolDatabase : IDisposable
    {
        /// <summary>
        /// Employee id used by every LogInfo and status update, and as the issue target in the
        /// tests.
        /// </summary>
        public const int Employee = 7;

        /// <summary>
        /// The steps must run in this order: the database exists before DbUpdater builds its
        /// schema. The unit is saved before the masters because IssueUnit reads unit.Id, which
        /// holds the new key only after Run. The part master is saved before the kit master because
        /// the kit template names it as a child.
        /// </summary>
        public ToolDatabase(string name)
        {
            StandIn.NewDatabase(name);
            var connectionString = DalFactory.CreateSqlDatabaseConnectionString(StandIn.Server, name, "sa", StandIn.SaPassword);
            new DbUpdater(connectionString).DbUpdate();
            Connection = StandIn.Open(name);
            UdfCache = new UdfCacheManager(connectionString, true);
            var unit = new WcfUnit { Id = -1, CustomText = new WcfCustomText { en = "Each" } };
            Run(new UnitServiceUpdater(unit));
            PartMaster = SaveMaster(new WcfMasterTool { Id = -1, PartNumber = "TW-50", Description = "Torque wrench", IssueUnit = unit.Id, Tag = "M-TW50" });
            KitMaster = SaveMaster(new WcfMasterTool { Id = -1, PartNumber = "KIT-1", Description = "Torque kit", IssueUnit = unit.Id },
                new WcfMasterToolParentChild { ChildId = PartMaster, MinQuantity = 1, ReloadQuantity = 2 });
        }

        public DbConnection Connection { get; }
        public UdfCacheManager UdfCache { get; }
        public int PartMaster { get; }
        public int KitMaster { get; }

        /// <summary>
        /// Builds a new LogInfo on each read, stamped with the current UTC time.
        /// </summary>
        public LogInfo LogInfo => new LogInfo(Connection, Employee, DateTime.UtcNow);

        /// <summary>
        /// Validates and applies the updates as Mediator.ExecuteUpdater does.
        /// </summary>
        public void Run(params IServiceUpdateManager[] managers)
        {
            // One LogInfo is shared by all managers in a call, so their changes are logged with
            // the same time.
            var logInfo = LogInfo;
            foreach (var manager in managers)
            {
                // Each manager is checked and applied before the next, so a later manager sees
                // earlier changes. Any validation error fails the test before that manager writes.
                Assert.Empty(manager.Validate(logInfo));
                manager.ManageUpdate(logInfo);
            }
        }

        public int SaveMaster(WcfMasterTool masterTool, params WcfMasterToolParentChild[] kit)
        {
            // With no kit arguments, KitTemplate is an empty array, not null.
            Run(new MasterToolServiceUpdater(new List<WcfMasterToolUpdate> { new WcfMasterToolUpdate(masterTool, new int[0]) { KitTemplate = kit } }, UdfCache));
            return masterTool.Id;
        }

        public int SaveTool(int masterToolId, string tag, int locationId = 1)
        {
            // The home and device locations are both the given location, and ToolID -1 asks for a
            // new tool, whose key is read back from update.ToolID after Run.
            var update = new WcfToolUpdate { ToolID = -1, Tool = new WcfTool(-1) { MasterToolID = masterToolId, HomeLocationID = locationId, DeviceLocationID = locationId, Quantity = 1, Tag = tag } };
            // The location is passed again as the updater's own location argument, which the
            // validation test shows decides which device tools may be changed.
            Run(new ToolServiceUpdater(new List<WcfToolUpdate> { update }, locationId, UdfCache));
            return update.ToolID;
        }

        public void SetStatus(int toolId, ToolStatuses status, bool clearing) =>
            Run(new ToolStatusRequestServiceUpdater(new List<WcfToolStatusUpdate> { StatusUpdate(toolId, status, clearing) }, null));

        public static WcfToolStatusUpdate StatusUpdate(int toolId, ToolStatuses status, bool clearing) =>
            new WcfToolStatusUpdate(new WcfToolStatus { ToolID = toolId, StatusID = (int)status, EmployeeID = Employee, DateApplied = DateTime.UtcNow }, Employee, StatusLogReasons.None, clearing);

        /// <summary>
        /// Convert.ToInt32 accepts whatever numeric type the scalar comes back as.
        /// </summary>
        public int Count(string sql, params object[] parameters) => Convert.ToInt32(DbRows.Scalar(Connection, sql, parameters));

        public void Dispose()
        {
            // The UDF cache was built from the connection string and is disposed before the open
            // connection.
            UdfCache.Dispose();
            Connection.Dispose();
        }
    }

    public class ToolTests
    {
        [Fact]
        public void KitToolWithItsMasterToolIsReadBackWithIssueStatusMaintenanceAndContents()
        {
            using (var db = new ToolDatabase("DlToolsRelations"))
            {
                var c = db.Connection;
                // Maintenance is attached to the kit master directly in the table before any tool
                // exists.
                int maintenance = DbRows.Insert(c, "MasterMaintenance", new WcfMasterMaintenance { MasterToolId = db.KitMaster, MaintenanceTypeId = 1, OverdueDays = 30 }, "Id");
                int kit = db.SaveTool(db.KitMaster, "T-KIT");
                int part = db.SaveTool(db.PartMaster, "T-PART");
                var due = new DateTime(2031, 2, 3);
                // A single update issues the kit, gives it Failed status and a maintenance, and
                // adds the part tool as its child.
                db.Run(new ToolServiceUpdater(new List<WcfToolUpdate>
                {
                    new WcfToolUpdate
                    {
                        ToolID = kit,
                        UpdateIssuedTool = true,
                        IssuedTool = new WcfIssuedTool { EmployeeId = ToolDatabase.Employee, IssuedTime = DateTime.UtcNow, Quantity = 1, WorkOrder = "WO-9" },
                        ToolStatuses = new[] { new WcfToolStatus { StatusID = (int)ToolStatuses.Failed, EmployeeID = ToolDatabase.Employee, DateApplied = DateTime.UtcNow } },
                        ToolMaintenances = new[] { new WcfToolMaintenance { MasterMaintenanceId = maintenance, DueDate = due, Cycles = 4 } },
                        KitTools = new[] { new WcfToolsParentChild { ChildId = part } },
                    },
                }, 1, db.UdfCache));

                var kitInfo = new ToolWithRelationshipInfoGetter(c).GetByPrimaryKey(kit);
                // Issue and status belong to the kit only; the part tool checked below has
                // neither.
                Assert.True(kitInfo.IsIssued && kitInfo.HasStatus && kitInfo.HasMaintenances);
                Assert.Equal(new[] { part }, kitInfo.Children);
                Assert.Equal("T-KIT", kitInfo.Tool.Tag);
                var partInfo = new ToolWithRelationshipInfoGetter(c).GetByPrimaryKey(part);
                Assert.Equal(kit, partInfo.Parent);
                // The child link shows both in the relationship info and in the tool's own
                // ParentToolID.
                Assert.Equal(kit, partInfo.Tool.ParentToolID);
                Assert.False(partInfo.IsIssued || partInfo.HasStatus);
                Assert.Equal(part, new TagDb(c).GetByTag("T-PART").ToolID);
                Assert.Equal("WO-9", new IssuedToolDb(c).GetById(kit).WorkOrder);
                var kept = new WcfToolMaintenanceGetter(c).GetByToolIdAndMasterMaintenanceId(kit, maintenance);
                Assert.Equal((due, 4u), (kept.DueDate.Value, kept.Cycles));

                var kitMaster = new MasterToolWithRelationshipInfoGetter(c, null).GetByPrimaryKey(db.KitMaster);
                Assert.Equal(new[] { db.PartMaster }, kitMaster.KitTemplate);
                Assert.Equal(new[] { maintenance }, kitMaster.MasterMaintenances);
                // KitParents is the reverse of KitTemplate: the part master lists the kit master.
                Assert.Equal(new[] { db.KitMaster }, new MasterToolWithRelationshipInfoGetter(c, null).GetByPrimaryKey(db.PartMaster).KitParents);
                var partMaster = MasterToolUpdater.GetMasterToolUpdate(db.PartMaster, c, db.UdfCache);
                Assert.Equal(("TW-50", "M-TW50"), (partMaster.MasterTool.PartNumber, partMaster.MasterTool.Tag));
                Assert.Equal(db.PartMaster, new WcfMasterToolGetter(c).GetByToolId(part).Id);

                // Single() requires the kit to be the only tool issued to the employee; location 1
                // is expected to have Organization type.
                var display = new WcfToolDisplayGetter(c, db.UdfCache).FilterByIssuedToEmployee(ToolDatabase.Employee).Single();
                Assert.Equal(("KIT-1", LocationTypes.Organization, kit), (display.PartNumber, display.DeviceLocationType, display.IssuedTool.ToolId));
                // Two Added events, one for each master saved in the constructor.
                Assert.Equal(2, db.Count("SELECT COUNT(*) FROM EventLog WHERE DataType = @type AND ActionID = @added", "@type", EventLogDataTypes.MasterTool, "@added", LogActions.Added));
            }
        }

        [Fact]
        public void StatusIsSetWithAPendingUpdateForItsDeviceAndClearedOnlyOnce()
        {
            using (var db = new ToolDatabase("DlToolsStatus"))
            {
                // The seeded Missing status type is expected to have English name Missing and
                // abbreviation MS.
                var missing = new WcfStatusTypeGetter(db.Connection).GetByPrimaryKey((int)ToolStatuses.Missing);
                Assert.Equal(("Missing", "MS"), (missing.NameText.en, missing.AbbrevText.en));
                var locked = new WcfStatusTypeGetter(db.Connection).GetByPrimaryKey((int)ToolStatuses.LockedInPocket);
                // An update of the LockedInPocket status type with this flag must fail validation.
                Assert.NotEmpty(new StatusTypeUpdater(locked, true).Validate(db.LogInfo));
                int tool = db.SaveTool(db.PartMaster, null);
                // Setting the same status twice leaves one status row but queues two status
                // updates for location 1.
                db.SetStatus(tool, ToolStatuses.Missing, false);
                db.SetStatus(tool, ToolStatuses.Missing, false);

                var status = new WcfToolStatusGetter(db.Connection).FilterByToolId(tool).Single();
                Assert.Equal((int)ToolStatuses.Missing, status.StatusID);
                Assert.Equal(2, db.Count("SELECT COUNT(*) FROM PendingUpdates WHERE ToolId = @tool AND UpdateType = @type AND LocationId = 1",
                    "@tool", tool, "@type", PendingUpdateTypes.StatusUpdate));

                // Clearing twice removes the status, but only one StatusClear is queued, so the
                // second clear adds nothing.
                db.SetStatus(tool, ToolStatuses.Missing, true);
                db.SetStatus(tool, ToolStatuses.Missing, true);

                Assert.Empty(new WcfToolStatusGetter(db.Connection).FilterByToolId(tool));
                Assert.Equal(1, db.Count("SELECT COUNT(*) FROM PendingUpdates WHERE ToolId = @tool AND UpdateType = @type", "@tool", tool, "@type", PendingUpdateTypes.StatusClear));
                // Across the four requests, two StatusRequestByID events for Missing are expected.
                Assert.Equal(2, db.Count("SELECT COUNT(*) FROM EventLog WHERE ToolID = @tool AND ActionID = @request AND DataIDIs = @status",
                    "@tool", tool, "@request", LogActions.StatusRequestByID, "@status", ToolStatuses.Missing));
            }
        }

        [Fact]
        public void DroppedOffToolWaitsInItsBagUntilPickedUpAndEndsIssuedToTheReceiver()
        {
            using (var db = new ToolDatabase("DlToolsDropOff"))
            {
                var c = db.Connection;
                int tool = db.SaveTool(db.PartMaster, "T-DROP");
                // The tool must be issued before it can be a drop-off candidate for the employee.
                db.Run(new ToolServiceUpdater(new List<WcfToolUpdate> { new WcfToolUpdate { ToolID = tool, UpdateIssuedTool = true,
                    IssuedTool = new WcfIssuedTool { EmployeeId = ToolDatabase.Employee, IssuedTime = DateTime.UtcNow, Quantity = 1 } } }, 1, db.UdfCache));
                Assert.Single(new WcfToolDisplayGetter(c, db.UdfCache).FilterByIssuedToEmployeeAndDropOffCandidate(ToolDatabase.Employee));
                // The tool's own tag is not accepted as a bag tag.
                Assert.NotEmpty(ToolsInProcessUpdater.ValidateBagTag(c, "T-DROP"));

                var dropOff = new WcfToolInProcess { Id = -1, ToolID = tool, OriginatorID = ToolDatabase.Employee, RespEmpId = ToolDatabase.Employee, LocationId = 1,
                    StartTime = DateTime.UtcNow, Compartment = 3 };
                // Both managers run in one call: the status becomes ReadyForPickup and an
                // in-process row is created in bag BAG-1, compartment 3. The bag is looked up by
                // tag afterwards.
                db.Run(new ToolStatusRequestServiceUpdater(new List<WcfToolStatusUpdate> { ToolDatabase.StatusUpdate(tool, ToolStatuses.ReadyForPickup, false) }, null),
                    new ToolsInProcessServiceUpdater(new List<WcfToolInProcess> { dropOff }, "BAG-1", ToolsInProcessChangeLogger.LogChanges_DroppedOff, null, 1, false));

                var bag = new WcfTrackingBagGetter(c).GetByTag("BAG-1");
                var inProcess = new WcfToolInProcessGetter(c).GetByToolId(tool);
                Assert.Equal((bag.Id, 3), (inProcess.TrackingID.Value, inProcess.Compartment.Value));
                // The bag is listed for location 1 because the tool is not ChargingIn yet.
                Assert.Equal(new[] { bag.Id }, new WcfTrackingBagGetter(c).FilterByToolInProcessLocationIdAndNotToolStatus(1, ToolStatuses.ChargingIn).Select(b => b.Id));
                Assert.Equal(tool, new WcfToolDisplayGetter(c, db.UdfCache).FilterByTrackingId(bag.Id).Single().Tool.ID);
                Assert.Empty(new WcfToolDisplayGetter(c, db.UdfCache).FilterByIssuedToEmployeeAndDropOffCandidate(ToolDatabase.Employee));
                Assert.True(new IssuedToolDb(c).GetById(tool).InTransit);
                // Once BAG-1 holds a tool, its tag is refused for a new bag.
                Assert.NotEmpty(ToolsInProcessUpdater.ValidateBagTag(c, "BAG-1"));

                const int courier = 8;
                // Pickup hands the row to the courier and clears the compartment.
                inProcess.RespEmpId = courier;
                inProcess.Compartment = null;
                // ChargingIn is set and ReadyForPickup cleared in the same call as the pickup.
                db.Run(new ToolStatusRequestServiceUpdater(new List<WcfToolStatusUpdate>
                    {
                        ToolDatabase.StatusUpdate(tool, ToolStatuses.ChargingIn, false), ToolDatabase.StatusUpdate(tool, ToolStatuses.ReadyForPickup, true),
                    }, null),
                    new ToolsInProcessServiceUpdater(new List<WcfToolInProcess> { inProcess }, null, ToolsInProcessChangeLogger.LogChanges_PickedUp, courier, null, false));

                Assert.Equal(courier, new WcfToolInProcessGetter(c).GetByPrimaryKey(inProcess.Id).RespEmpId);
                // The ChargingIn status now hides the bag from the location's list.
                Assert.Empty(new WcfTrackingBagGetter(c).FilterByToolInProcessLocationIdAndNotToolStatus(1, ToolStatuses.ChargingIn));
                // History is in order: ReadyForPickup first, then ChargingIn.
                Assert.Equal(new[] { (int)ToolStatuses.ReadyForPickup, (int)ToolStatuses.ChargingIn }, new WcfToolProcessHistoryGetter(c).FilterByToolId(tool).Select(h => (int)h.Status));
                Assert.Equal(courier, new IssuedToolDb(c).GetById(tool).EmployeeId);
                // Pickup reissues the tool to the courier and queues one UpdateIssuedToEmployee
                // naming the courier.
                Assert.Equal(1, db.Count("SELECT COUNT(*) FROM PendingUpdates WHERE ToolId = @tool AND UpdateType = @type AND UpdateId = @courier",
                    "@tool", tool, "@type", PendingUpdateTypes.UpdateIssuedToEmployee, "@courier", courier));

                const int receiver = 9;
                // Clearing ChargingIn together with the Received logging ends the process: the
                // in-process row goes and the tool is issued to the receiver, with no location and
                // not in transit.
                db.Run(new ToolStatusRequestServiceUpdater(new List<WcfToolStatusUpdate> { ToolDatabase.StatusUpdate(tool, ToolStatuses.ChargingIn, true) }, null),
                    new ToolsInProcessServiceUpdater(new List<WcfToolInProcess> { inProcess }, null, ToolsInProcessChangeLogger.LogChanges_Received, receiver, 1, true, true));

                Assert.Null(new WcfToolInProcessGetter(c).GetByToolId(tool));
                var issued = new IssuedToolDb(c).GetById(tool);
                Assert.Equal((receiver, (int?)null, false), (issued.EmployeeId.Value, issued.LocationId, issued.InTransit));
                // Three Changed events, one each for drop-off, pickup and receipt.
                Assert.Equal(3, db.Count("SELECT COUNT(*) FROM EventLog WHERE ToolID = @tool AND DataType = @type AND ActionID = @changed",
                    "@tool", tool, "@type", EventLogDataTypes.Tool, "@changed", LogActions.Changed));
            }
        }

        [Fact]
        public void ToolUpdateIsRefusedForMismatchesBadValuesUnknownRowsAndAnotherDevicesTool()
        {
            using (var db = new ToolDatabase("DlToolsValidation"))
            {
                var c = db.Connection;
                int tool = db.SaveTool(db.PartMaster, null);
                // The second tool sits at location 2 and is registered as a device's tool there.
                int device = db.SaveTool(db.PartMaster, null, 2);
                DbRows.Execute(c, "INSERT INTO Devices (SerialNumber, InventoryLocationID, ToolID) VALUES (N'A01AA001', 2, @tool)", "@tool", device);

                // Four updates for the same check: a Tool whose id differs from ToolID and whose
                // quantity is negative, an issue naming both an employee and a location, a tool
                // set as its own kit child, and the device's tool.
                var updates = new List<WcfToolUpdate>
                {
                    new WcfToolUpdate { ToolID = tool, Tool = new WcfTool(tool + 100) { MasterToolID = db.PartMaster, Quantity = -1 } },
                    new WcfToolUpdate { ToolID = tool, UpdateIssuedTool = true, IssuedTool = new WcfIssuedTool { EmployeeId = 1, LocationId = 1, Quantity = 1 } },
                    new WcfToolUpdate { ToolID = tool, KitTools = new[] { new WcfToolsParentChild { ParentId = tool, ChildId = tool } } },
                    new WcfToolUpdate { ToolID = device, ToolStatuses = new WcfToolStatus[0] },
                };
                var errors = new ToolServiceUpdater(updates, 1, db.UdfCache).Validate(db.LogInfo);
                // Expected errors in update order; the device's tool is refused as ToolControlled
                // when the updater runs for location 1.
                Assert.Equal(new[]
                {
                    (tool, ValidationErrorTypes.StaleUpdate, FieldTypes.ToolID), (tool, ValidationErrorTypes.NotApplicable, FieldTypes.ToolID),
                    (tool, ValidationErrorTypes.NotApplicable, FieldTypes.ToolID), (tool, ValidationErrorTypes.NotApplicable, FieldTypes.ToolParentIdentifier),
                    (device, ValidationErrorTypes.ToolControlled, FieldTypes.ToolID),
                }, errors.Select(e => (e.Id, e.Type, e.Field)));
                // Skip(3) keeps only the device tool's update, which passes when run for the
                // device's own location 2.
                Assert.Empty(new ToolServiceUpdater(updates.Skip(3).ToList(), 2, db.UdfCache).Validate(db.LogInfo));

                var unknown = new WcfToolUpdate
                {
                    ToolID = tool,
                    Tool = new WcfTool(tool) { MasterToolID = 999, HomeLocationID = 1, DeviceLocationID = 1 },
                    ToolStatuses = new[] { new WcfToolStatus { StatusID = 120 } },
                };
                var stale = new WcfToolUpdate { ToolID = 999, ToolStatuses = new WcfToolStatus[0] };
                // Values come back as the unknown master 999, the unknown status 120, then the
                // missing tool 999.
                Assert.Equal(new[] { "999", "120", "999" }, new ToolUpdater(new List<ToolUpdater.UpdateAndPrevious>
                    {
                        new ToolUpdater.UpdateAndPrevious(unknown, null), new ToolUpdater.UpdateAndPrevious(stale, null),
                    }, db.UdfCache, true).Validate(db.LogInfo).Select(e => e.Value));
            }
        }
        [Fact]
        public void LegacyWebServiceReadsADevicesToolsFromTheToolTables()
        {
            using (var db = new ToolDatabase("DlToolsLegacy"))
            {
                var c = db.Connection;
                // A device at location 1, so the tool saved there is found through the device's
                // serial number.
                DbRows.Execute(c, "INSERT INTO Devices (SerialNumber, InventoryLocationID) VALUES (N'A01AA001', 1)");
                int calibration = DbRows.Insert(c, "MasterMaintenance", new WcfMasterMaintenance { MasterToolId = db.PartMaster, MaintenanceTypeId = 1 }, "Id");
                int tool = db.SaveTool(db.PartMaster, "T-LEGACY");
                var due = new DateTime(2030, 5, 6);
                db.Run(new ToolServiceUpdater(new List<WcfToolUpdate> { new WcfToolUpdate { ToolID = tool, UpdateIssuedTool = true,
                    IssuedTool = new WcfIssuedTool { EmployeeId = ToolDatabase.Employee, IssuedTime = DateTime.UtcNow, Quantity = 1, WorkOrder = "WO-1" },
                    ToolMaintenances = new[] { new WcfToolMaintenance { MasterMaintenanceId = calibration, DueDate = due } } } }, 1, db.UdfCache));
                var legacy = new ToolControlService.LegacyWebService.WebServiceDb(c);
                legacy.AddStatusToTool(tool, (int)ToolStatuses.Failed, ToolDatabase.Employee);
                // Maps the tool to legacy id 42 with serial OLD-1, which the legacy reader reports
                // in place of the tool's own id.
                DbRows.Execute(c, "INSERT INTO LegacyTools (ToolID, LegacyID, SerialNumber) VALUES (@tool, 42, N'OLD-1')", "@tool", tool);

                var read = legacy.GetToolsInDeviceFromSerialNumber("A01AA001").Single();
                Assert.Equal((42, "OLD-1", "TW-50", "T-LEGACY"), (read.ToolId, read.SerialNumber, read.PartNumber, read.Tag));
                Assert.Equal(new[] { (int)ToolStatuses.Failed }, read.StatusIds);
                Assert.Equal((ToolDatabase.Employee, "WO-1"), (read.IssuedToolData.EmployeeId, read.IssuedToolData.WorkOrder));
                // The first MasterMaintenance row in the new database is expected to get id 1, and
                // its due date comes back as the calibration due date.
                Assert.Equal((1, due), (calibration, read.CalibrationDueDate.Value));
                Assert.Equal(tool, new WcfToolGetter(c).GetByLegacyId(42, "OLD-1").ID);
                Assert.Equal(42, legacy.GetIssuedToolsInSystem(null).Single().ToolId);
                // The status added through the legacy service lands in the same status table the
                // other getters read.
                Assert.Equal(new[] { (int)ToolStatuses.Failed }, new WcfToolStatusGetter(c).FilterByToolId(tool).Select(s => s.StatusID));
            }
        }
    }
}
