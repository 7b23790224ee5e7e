/*
 * Tests scheduled reports end to end. A report is saved through ReportServiceUpdater, and then a
 * weekly schedule for it is validated and saved through ScheduledReportServiceUpdater, which also
 * logs the change and registers a callback. The test reads the schedule back and checks its next
 * run times in UTC across a daylight-saving change. It then checks the validation of a bad
 * schedule and deletes the saved one.
 */
using System;
using System.Linq;
using Microsoft.Practices.Composite.Events;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlService.CallbackUpdates;
using ToolControlService.UpdateManagers;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using ToolControlSystem.Wcf.Reports;
using Xunit;

namespace BackEnd.Tests.Events
{
    public class ScheduledReportTests
    {
        [Fact]
        public void SavedScheduleIsReadBackWithItsNextRunTimeAndLogged()
        {
            using (var c = EventsDatabase.Create("EventsScheduledReport"))
            {
                // Both saves are logged under employee 3 with this time, which the event-log
                // asserts check later.
                var log = new LogInfo(c, 3, new DateTime(2024, 3, 1, 12, 0, 0));
                var report = new WcfReport { Data = "<report/>" };
                // ManageUpdate writes the new key back into report.Id, which the schedule then
                // refers to.
                new ReportServiceUpdater(report).ManageUpdate(log);
                Assert.True(report.Id > 0);

                // Every Monday 08:00 New York time; daylight-saving time starts on 10 March 2024.
                var schedule = new WcfScheduledReport
                {
                    Description = "Weekly", ReportCustomId = report.Id, LocationId = 1, DestGroupId = 4, AttachmentType = ReportAttachmentTypes.MIMEHTML,
                    Language = Languages.English, TimeZoneId = "America/New_York", FirstRunTime = new DateTime(2024, 3, 4, 8, 0, 0),
                    Frequency = ReportScheduleFrequency.Weekly, RepeatEvery = 1,
                };
                var updater = new ScheduledReportServiceUpdater(schedule);
                // Validate returns a list of problems; the save goes ahead only after it is empty.
                Assert.Empty(updater.Validate(log));
                updater.ManageUpdate(log, new EventAggregator());

                var stored = new WcfScheduledReportGetter(c, null, null).GetAll().Single();
                Assert.Equal((schedule.Id, report.Id, (int?)4, ReportScheduleFrequency.Weekly), (stored.Id, stored.ReportCustomId, stored.DestGroupId, stored.Frequency));
                // Before the clocks change, New York is UTC-5, so 08:00 local on the first Monday
                // is 13:00 UTC.
                Assert.Equal(new DateTime(2024, 3, 4, 13, 0, 0), stored.GetNextScheduledTime(new DateTime(2024, 3, 1)));
                // Asked from a Tuesday after the change, the next run is the following Monday; New
                // York is then UTC-4, so 08:00 local is 12:00 UTC.
                Assert.Equal(new DateTime(2024, 3, 18, 12, 0, 0), stored.GetNextScheduledTime(new DateTime(2024, 3, 12)));
                Assert.Equal(report.Data, new WcfReportGetter(c, null, 1).GetAll().Single().Data);

                Assert.Contains(updater.Callbacks, cb => cb is ScheduledReportUpdateCallback);
                var logged = new EventLogDb(c).GetDisplayByEventStreamRequest(null);
                // Two entries are logged: one for the report save and one for the schedule save.
                Assert.Equal(2, logged.Count);
                Assert.All(logged, e => Assert.Equal(3, e.EmployeeId));

                var invalid = new WcfScheduledReport { ReportCustomId = report.Id, ReportStandardId = default(ReportTypes), LocationId = 1, TimeZoneId = "Nowhere/Else", RepeatEvery = 0 };
                // Validate collects every problem it finds into the list rather than stopping at
                // the first, and here it finds four.
                Assert.Equal(4, new ScheduledReportServiceUpdater(invalid).Validate(log).Count);

                // An object carrying only the schedule's id and Delete = true is enough to remove
                // the stored schedule.
                new ScheduledReportServiceUpdater(new WcfScheduledReport { Id = schedule.Id, Delete = true }).ManageUpdate(log, new EventAggregator());
                Assert.Empty(new WcfScheduledReportGetter(c).GetAll());
            }
        }
    }
}
