using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlDatabase.Update;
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
            using (var c = EventsDatabase.Create("EventsPending"))
            {
                var db = new PendingUpdateDb(c);
                var t0 = new DateTime(2024, 3, 1, 10, 0, 0);
                db.UpdateForDevice(new WcfPendingUpdate(PendingUpdateTypes.MasterTool, 5, t0) { LocationId = 20 });
                db.UpdateForDevice(new WcfPendingUpdate(PendingUpdateTypes.MasterTool, 6, t0.AddMinutes(1)) { LocationId = 20 });
                db.UpdateForDevice(new WcfPendingUpdate(PendingUpdateTypes.Shift, 1, t0.AddMinutes(2)) { LocationId = 20 });
                db.UpdateForDevice(new WcfPendingUpdate(PendingUpdateTypes.MasterTool, 9, t0) { LocationId = 21 });
                // A newer change of the same master tool replaces the queued one.
                db.UpdateForDevice(new WcfPendingUpdate(PendingUpdateTypes.MasterTool, 5, t0.AddMinutes(3)) { LocationId = 20 });

                var masterTools = db.GetByTypeForLocationWithLimit(PendingUpdateTypes.MasterTool, 20, 10);
                Assert.Equal(new[] { 6, 5 }, masterTools.Select(u => u.UpdateId));
                Assert.Equal(t0.AddMinutes(3), masterTools[1].TimeUpdated);
                Assert.Single(db.GetByTypeForLocationWithLimit(PendingUpdateTypes.MasterTool, 20, 1));

                var top = db.GetTopPriorityByLocationId(20);
                Assert.Equal((PendingUpdateTypes.MasterTool, 6), (top.UpdateType, top.UpdateId));
                db.Delete(top);
                Assert.Equal(PendingUpdateTypes.Shift, db.GetTopPriorityByLocationId(20).UpdateType);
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
                var updates = Enumerable.Range(1, 350).Select(i => new WcfPendingUpdate(PendingUpdateTypes.UpdateIssuedLocationId, 1000 + i, 30, now, 40, 2)).ToList();
                updates.Add(new WcfPendingUpdate(PendingUpdateTypes.StatusUpdate, 1001, 30, now.AddSeconds(1), 3, 2));
                updates.Add(new WcfPendingUpdate(PendingUpdateTypes.StatusClear, 1001, 30, now.AddSeconds(2), 4, 2));
                db.Add(updates, "PendingUpdates");
                Assert.Equal(350, db.GetByTypeForLocationWithLimit(PendingUpdateTypes.UpdateIssuedLocationId, 30, 1000).Count);

                db.DeleteAllExceptRemoteStatusChangesForToolId(1001);
                Assert.Equal(349, db.GetByTypeForLocationWithLimit(PendingUpdateTypes.UpdateIssuedLocationId, 30, 1000).Count);
                var status = db.GetByTypeForLocationWithLimit(PendingUpdateTypes.StatusUpdate, 30, 10).Single();
                Assert.Equal((1001, 3, 2), (status.ToolId, status.UpdateId, status.SecondaryId));
                Assert.Single(db.GetByTypeForLocationWithLimit(PendingUpdateTypes.StatusClear, 30, 10));
                Assert.Throws<ArgumentException>(() => db.Add(new List<WcfPendingUpdate>(), "Employees; DROP TABLE X"));
            }
        }
    }
}
