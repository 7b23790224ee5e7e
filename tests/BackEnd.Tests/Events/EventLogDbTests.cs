/*
 * Checks the event-log store against a new database per test. Events are written through
 * DeviceEventLogManager or EventLogDb.AddEventLog, then read back by stream filter, counted and
 * purged by age, and paged through the getter by action, time and location. Location filtering
 * follows LocationsClosure rows, which the paged test inserts itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlDatabase;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlService.CallbackUpdates;
using ToolControlService.UpdateManagers;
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
                var manager = new DeviceEventLogManager(new List<WcfEventLog> { old, recent, elsewhere });
                manager.ManageUpdate(c);
                // Storing the batch queues exactly one EventLogsUpdateCallback.
                Assert.IsType<EventLogsUpdateCallback>(manager.Callbacks.Single());
                // Ids are assigned to the objects in list order.
                Assert.True(old.ID > 0 && recent.ID > old.ID);

                // Location 11 matches old as its source and recent as its destination, but not
                // elsewhere at location 12.
                var atLocation = db.GetDisplayByEventStreamRequest(new WcfEventLogStreamFilter { LocationId = 11 });
                Assert.Equal(new[] { old.ID, recent.ID }, atLocation.Select(e => e.ID));
                var read = atLocation[0];
                Assert.Equal(LogActions.StatusChanged, read.Action);
                Assert.Equal(EventLogDataTypes.Status, read.DataType);
                Assert.Equal(old.EventTime, read.EventTime);
                Assert.Equal((3, 7, 2.5m, "WO-1", "old"), (read.DataIDIs.Value, read.ToolId.Value, read.Quantity.Value, read.WorkOrder, read.Data));
                // Fields left unset on the event come back as null.
                Assert.Null(read.EmployeeId);

                // An end time equal to recent's time still includes recent, so the end bound is
                // inclusive.
                var since = db.GetDisplayByEventStreamRequest(new WcfEventLogStreamFilter { StartTime = new DateTime(2024, 1, 1), EndTime = new DateTime(2024, 6, 1, 9, 30, 0) });
                Assert.Equal(recent.ID, since.Single().ID);

                Assert.Equal(1, db.GetCount(new DateTime(2024, 1, 1)));
                int reported = -1;
                // Only old is older than the cutoff. The deleted count is both returned and passed
                // to the callback, leaving two events that a null filter returns.
                Assert.Equal(1, db.DeleteByMaxDate(new DateTime(2024, 1, 1), n => reported = n));
                Assert.Equal(1, reported);
                Assert.Equal(2, db.GetDisplayByEventStreamRequest(null).Count);
            }
        }

        [Fact]
        public void EventsArePagedByActionAndLocationSubtree()
        {
            using (var c = EventsDatabase.Create("EventsEventLogPaged"))
            {
                // These rows make 5 and 6 children of 1, each with its own self row.
                DbRows.Execute(c, "INSERT INTO LocationsClosure (Ancestor, Descendant, Depth) VALUES (1, 5, 1), (5, 5, 0), (1, 6, 1), (6, 6, 0)");
                var db = new EventLogDb(c);
                var t0 = new DateTime(2024, 1, 1);
                // Six events an hour apart: even hours are DisplayConnected and odd hours
                // DisplayDisconnected. Hours 0 to 3 are at location 5 and hours 4 and 5 at
                // location 6.
                for (int i = 0; i < 6; i++)
                {
                    db.AddEventLog(new WcfEventLog { EventTime = t0.AddHours(i), Action = i % 2 == 0 ? LogActions.DisplayConnected : LogActions.DisplayDisconnected,
                                                     LocationSourceID = i < 4 ? 5 : 6 });
                }
                db.AddEventLog(new WcfEventLog { EventTime = t0, Action = LogActions.ShutDown });

                var getter = new WcfEventLogGetter_LoggingToolId(c);
                // The connected events under 1 are at hours 0, 2 and 4, so count is 3. Skipping
                // one row and taking two gives hours 2 and 4.
                var page = getter.FilterBy(1, 2, out int count, new List<int> { (int)LogActions.DisplayConnected }, locationId: 1);
                Assert.Equal(3, count);
                Assert.Equal(new[] { t0.AddHours(2), t0.AddHours(4) }, page.Select(e => e.EventTime));

                // Location 5 has hours 0 to 3, which is four events.
                getter.FilterBy(0, 50, out count, null, locationId: 5);
                Assert.Equal(4, count);
                // Filtering by location 1 returns all seven, the ShutDown with no location among
                // them.
                Assert.Equal(7, getter.FilterBy(0, 50, out count, null, locationId: 1).Count);
                // In the window from hour 3 to hour 4, hour 3 is at location 5, so only hour 4 at
                // location 6 remains.
                var late = getter.FilterBy(0, 50, out count, null, startDate: t0.AddHours(3), endDate: t0.AddHours(4), locationId: 6);
                Assert.Equal(t0.AddHours(4), late.Single().EventTime);
            }
        }
    }
}
