/*
 * Tests the queue of updates waiting to be sent to devices, which is kept per location in an
 * events database and reached through PendingUpdateDb. The first test queues entries with
 * UpdateForDevice, reads them back by type and location, and takes the next one to send with
 * GetTopPriorityByLocationId before deleting it. The second test bulk-adds rows into a named table
 * and then drops one tool's entries with DeleteAllExceptRemoteStatusChangesForToolId. The third
 * test saves a shift twice through ShiftServiceUpdater and checks that each active location then
 * holds one Shift entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlDatabase;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlService.UpdateManagers;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Xunit;

namespace BackEnd.Tests.Events
{
    public class PendingUpdateDbTests
    {
        [Fact]
        public void UpdatesQueuedForADeviceAreFetchedByTypeOldestFirstAndDeletedWhenSent()
        {
            // Each test creates its own named database, so entries queued by one test never appear
            // in another.
            using (var c = EventsDatabase.Create("EventsPending"))
            {
                var db = new PendingUpdateDb(c);
                var t0 = new DateTime(2024, 3, 1, 10, 0, 0);
                // Location 20 gets master tools 5 and 6, one minute apart, and then a shift one
                // minute later; location 21 gets its own master tool.
                db.UpdateForDevice(new WcfPendingUpdate(PendingUpdateTypes.MasterTool, 5, t0) { LocationId = 20 });
                db.UpdateForDevice(new WcfPendingUpdate(PendingUpdateTypes.MasterTool, 6, t0.AddMinutes(1)) { LocationId = 20 });
                db.UpdateForDevice(new WcfPendingUpdate(PendingUpdateTypes.Shift, 1, t0.AddMinutes(2)) { LocationId = 20 });
                db.UpdateForDevice(new WcfPendingUpdate(PendingUpdateTypes.MasterTool, 9, t0) { LocationId = 21 });
                // A newer change of the same master tool replaces the queued one.
                db.UpdateForDevice(new WcfPendingUpdate(PendingUpdateTypes.MasterTool, 5, t0.AddMinutes(3)) { LocationId = 20 });

                // Master tool 5 comes after 6 because its entry was replaced and now carries the
                // later time (t0 + 3 minutes), not its first one.
                var masterTools = db.GetByTypeForLocationWithLimit(PendingUpdateTypes.MasterTool, 20, 10);
                Assert.Equal(new[] { 6, 5 }, masterTools.Select(u => u.UpdateId));
                Assert.Equal(t0.AddMinutes(3), masterTools[1].TimeUpdated);
                // The limit caps the result: two master tools are queued for location 20, but only
                // one comes back.
                Assert.Single(db.GetByTypeForLocationWithLimit(PendingUpdateTypes.MasterTool, 20, 1));

                var top = db.GetTopPriorityByLocationId(20);
                Assert.Equal((PendingUpdateTypes.MasterTool, 6), (top.UpdateType, top.UpdateId));
                db.Delete(top);
                // With 6 deleted, the Shift queued at t0 + 2 minutes comes ahead of master tool 5,
                // now timed at t0 + 3 minutes.
                Assert.Equal(PendingUpdateTypes.Shift, db.GetTopPriorityByLocationId(20).UpdateType);
                // Deleting from location 20 leaves location 21's queue as it was.
                Assert.Equal(9, db.GetTopPriorityByLocationId(21).UpdateId);
            }
        }

        [Fact]
        public void ToolUpdatesAddedTogetherAreDroppedExceptRemoteStatusChanges()
        {
            using (var c = EventsDatabase.Create("EventsPendingTool"))
            {
                var db = new PendingUpdateDb(c);
                var now = new DateTime(2024, 3, 1);
                // The arguments run type, tool id, location, time, update id and secondary id, so
                // this queues tools 1001 to 1350 at location 30, all with update id 40.
                var updates = Enumerable.Range(1, 350).Select(i => new WcfPendingUpdate(PendingUpdateTypes.UpdateIssuedLocationId, 1000 + i, 30, now, 40, 2)).ToList();
                updates.Add(new WcfPendingUpdate(PendingUpdateTypes.StatusUpdate, 1001, 30, now.AddSeconds(1), 3, 2));
                updates.Add(new WcfPendingUpdate(PendingUpdateTypes.StatusClear, 1001, 30, now.AddSeconds(2), 4, 2));
                // The table name is passed separately from the rows, and it is checked even when
                // the list is empty (see the last assert).
                db.Add(updates, "PendingUpdates");
                Assert.Equal(350, db.GetByTypeForLocationWithLimit(PendingUpdateTypes.UpdateIssuedLocationId, 30, 1000).Count);

                // Tool 1001 loses its UpdateIssuedLocationId entry (350 becomes 349), but its
                // StatusUpdate and StatusClear entries remain.
                db.DeleteAllExceptRemoteStatusChangesForToolId(1001);
                Assert.Equal(349, db.GetByTypeForLocationWithLimit(PendingUpdateTypes.UpdateIssuedLocationId, 30, 1000).Count);
                var status = db.GetByTypeForLocationWithLimit(PendingUpdateTypes.StatusUpdate, 30, 10).Single();
                Assert.Equal((1001, 3, 2), (status.ToolId, status.UpdateId, status.SecondaryId));
                Assert.Single(db.GetByTypeForLocationWithLimit(PendingUpdateTypes.StatusClear, 30, 10));
                Assert.Throws<ArgumentException>(() => db.Add(new List<WcfPendingUpdate>(), "Employees; DROP TABLE X"));
            }
        }

        [Fact]
        public void ASavedShiftIsQueuedForEveryActiveDevice()
        {
            using (var c = EventsDatabase.Create("EventsPendingShift"))
            {
                // IDENTITY_INSERT lets the test pick the location ids; 40 and 41 are active and 42
                // is deactivated.
                DbRows.Execute(c, "SET IDENTITY_INSERT Locations ON; INSERT INTO Locations (ID, LocationType, Name, Deactivated) VALUES " +
                                  "(40, @type, 'Crib A', 0), (41, @type, 'Crib B', 0), (42, @type, 'Old crib', 1); SET IDENTITY_INSERT Locations OFF",
                                  "@type", LocationTypes.ToolCrib);
                // One device is placed at each of the three locations.
                DbRows.Execute(c, "INSERT INTO Devices (SerialNumber, InventoryLocationID) VALUES ('A1', 40), ('B1', 41), ('C1', 42)");

                var shift = new WcfShift { Name = "Night" };
                var log = new LogInfo(c, 1, new DateTime(2024, 5, 1, 22, 0, 0));
                new ShiftServiceUpdater(shift).ManageUpdate(log);
                shift.Name = "Late";
                // The second save renames the same shift and is logged one hour later.
                new ShiftServiceUpdater(shift).ManageUpdate(new LogInfo(c, 1, log.LogTime.AddHours(1)));

                // The second save changed the stored shift rather than adding another, so the id
                // kept from the first save still finds it.
                Assert.Equal("Late", new WcfShiftGetter(c).GetByPrimaryKey(shift.Id).Name);
                var db = new PendingUpdateDb(c);
                foreach (var location in new[] { 40, 41 })
                {
                    // Each active location holds a single Shift entry carrying the second save's
                    // time, so the later save replaced the earlier queued one.
                    var queued = db.GetByTypeForLocationWithLimit(PendingUpdateTypes.Shift, location, 10).Single();
                    Assert.Equal((shift.Id, log.LogTime.AddHours(1)), (queued.UpdateId, queued.TimeUpdated));
                }
                // The device at the deactivated location was given no update at all.
                Assert.Null(db.GetTopPriorityByLocationId(42));
            }
        }
    }
}
