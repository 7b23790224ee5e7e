using System;
using System.Linq;
using ToolControlDatabase.Update;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using ToolControlSystem.Wcf.DbStreaming;
using Xunit;

namespace BackEnd.Tests.Events
{
    public class EventLogDbTests
    {
        [Fact]
        public void AddedEventsAreReadBackByTimeAndLocationAndPurgedByAge()
        {
            using (var c = EventsDatabase.Create("EventsEventLog"))
            {
                var db = new EventLogDb(c, true);
                var old = new WcfEventLog { EventTime = new DateTime(2020, 1, 1, 8, 0, 0), Action = LogActions.StatusChanged, DataType = EventLogDataTypes.Status,
                                            DataIDIs = 3, ToolId = 7, LocationSourceID = 11, Quantity = 2.5m, WorkOrder = "WO-1", Data = "old" };
                var recent = new WcfEventLog { EventTime = new DateTime(2024, 6, 1, 9, 30, 0), Action = LogActions.DisplayConnected, DataType = EventLogDataTypes.Tool,
                                               EmployeeId = 4, LocationDestID = 11 };
                var elsewhere = new WcfEventLog { EventTime = new DateTime(2024, 6, 2), Action = LogActions.ShutDown, DataType = EventLogDataTypes.None, LocationSourceID = 12 };
                db.AddEventLog(old);
                db.AddEventLog(recent);
                db.AddEventLog(elsewhere);
                Assert.True(old.ID > 0 && recent.ID > old.ID);

                var atLocation = db.GetDisplayByEventStreamRequest(new WcfEventLogStreamFilter { LocationId = 11 });
                Assert.Equal(new[] { old.ID, recent.ID }, atLocation.Select(e => e.ID));
                var read = atLocation[0];
                Assert.Equal(LogActions.StatusChanged, read.Action);
                Assert.Equal(EventLogDataTypes.Status, read.DataType);
                Assert.Equal(old.EventTime, read.EventTime);
                Assert.Equal((3, 7, 2.5m, "WO-1", "old"), (read.DataIDIs.Value, read.ToolId.Value, read.Quantity.Value, read.WorkOrder, read.Data));
                Assert.Null(read.EmployeeId);

                var since = db.GetDisplayByEventStreamRequest(new WcfEventLogStreamFilter { StartTime = new DateTime(2024, 1, 1), EndTime = new DateTime(2024, 6, 1, 9, 30, 0) });
                Assert.Equal(recent.ID, since.Single().ID);

                Assert.Equal(1, db.GetCount(new DateTime(2024, 1, 1)));
                int reported = -1;
                Assert.Equal(1, db.DeleteByMaxDate(new DateTime(2024, 1, 1), n => reported = n));
                Assert.Equal(1, reported);
                Assert.Equal(2, db.GetDisplayByEventStreamRequest(null).Count);
            }
        }
    }
}
