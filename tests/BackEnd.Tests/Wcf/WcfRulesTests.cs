/*
 * Checks the WCF-side rules: report schedule arithmetic, validation of file requests, service
 * parameters and entity updates, and how contract types survive serialization. Validators are
 * called directly with hand-built update objects, and a stub field provider stands in for the
 * user-defined field cache. The final tests inspect the service contracts through
 * ContractDescription, so a change in operation attributes shows up here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.ServiceModel.Description;
using ToolControlDatabase.ChangeLogging;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using ToolControlSystem.Wcf.Reports;
using Xunit;

namespace BackEnd.Tests.Wcf
{
    public class WcfRulesTests
    {
        /// <summary>
        /// Builds a schedule with the given frequency, interval and first run; the zone defaults to
        /// UTC, so the times passed and returned match the wall clock.
        /// </summary>
        private static WcfScheduledReport Schedule(ReportScheduleFrequency frequency, int every, DateTime first, string zone = "UTC") =>
            new WcfScheduledReport { Frequency = frequency, RepeatEvery = every, FirstRunTime = first, TimeZoneId = zone };

        [Fact]
        public void NextScheduledTimeIsStrictlyAfterTheGivenTime()
        {
            var daily = Schedule(ReportScheduleFrequency.Daily, 2, new DateTime(2024, 1, 1, 6, 0, 0));
            // A query before the first run returns the first run itself.
            Assert.Equal(new DateTime(2024, 1, 1, 6, 0, 0), daily.GetNextScheduledTime(new DateTime(2023, 12, 1)));
            // A query exactly on a run time moves on to the next slot two days later, so the
            // result is strictly after the given time.
            Assert.Equal(new DateTime(2024, 1, 3, 6, 0, 0), daily.GetNextScheduledTime(new DateTime(2024, 1, 1, 6, 0, 0)));
            // The query falls 58 days after the first run and an hour past its 06:00 slot. The
            // next even-day slot is day 60, which lands on the first of March because February has
            // 29 days.
            Assert.Equal(new DateTime(2024, 3, 1, 6, 0, 0), daily.GetNextScheduledTime(new DateTime(2024, 2, 28, 7, 0, 0)));

            var weekly = Schedule(ReportScheduleFrequency.Weekly, 1, new DateTime(2024, 1, 5, 23, 30, 0));
            // Weekly runs fall on the 5th, 12th, 19th and 26th of January. The one on the 26th at
            // 23:30 is already past at midnight on the 27th, so the next run is one week later.
            Assert.Equal(new DateTime(2024, 2, 2, 23, 30, 0), weekly.GetNextScheduledTime(new DateTime(2024, 1, 27)));

            var monthly = Schedule(ReportScheduleFrequency.Monthly, 1, new DateTime(2024, 1, 31, 8, 0, 0));
            // A monthly run on the 31st is moved to the last day of a shorter month.
            Assert.Equal(new DateTime(2024, 2, 29, 8, 0, 0), monthly.GetNextScheduledTime(new DateTime(2024, 2, 1)));
            // After that shortened run, the schedule returns to the 31st rather than staying on
            // the 29th.
            Assert.Equal(new DateTime(2024, 3, 31, 8, 0, 0), monthly.GetNextScheduledTime(new DateTime(2024, 2, 29, 8, 0, 0)));
        }

        [Fact]
        public void ScheduleKeepsItsWallClockTimeAcrossDaylightSaving()
        {
            var report = Schedule(ReportScheduleFrequency.Daily, 1, new DateTime(2024, 3, 1, 9, 0, 0), "Europe/Berlin");
            // The expected times are the local 09:00 turned into UTC: one hour off before the
            // spring switch and two hours off from the switch day on.
            Assert.Equal(new DateTime(2024, 3, 30, 8, 0, 0), report.GetNextScheduledTime(new DateTime(2024, 3, 30, 0, 0, 0)));
            Assert.Equal(new DateTime(2024, 3, 31, 7, 0, 0), report.GetNextScheduledTime(new DateTime(2024, 3, 30, 8, 0, 0)));

            var skipped = Schedule(ReportScheduleFrequency.Daily, 1, new DateTime(2024, 3, 1, 2, 30, 0), "Europe/Berlin");
            // On the switch day, local 02:30 does not exist. The expected 01:30 UTC is local
            // 03:30, so the skipped hour is pushed forward rather than dropped.
            Assert.Equal(new DateTime(2024, 3, 31, 1, 30, 0), skipped.GetNextScheduledTime(new DateTime(2024, 3, 31, 0, 0, 0)));
        }

        [Theory]
        [InlineData("..", null)]
        [InlineData("a/b.txt", null)]
        [InlineData("a\\b.txt", null)]
        [InlineData("C:x", null)]
        [InlineData("image.jpg", "../Z99")]
        public void FileRequestsNamingPathsAreRefused(string fileName, string serialNumber)
        {
            // The cases are parent steps, forward and back slashes, a drive-relative name, and a
            // serial number with a parent step. Each must make Validate throw ArgumentException.
            var request = new WcfFileTransferRequest { Type = FileTypes.kToolImage, FileName = fileName, SerialNumber = serialNumber };
            Assert.Throws<ArgumentException>(() => request.Validate());
        }

        [Fact]
        public void FileRequestsWithPlainNamesPass()
        {
            // Dots inside a file name are allowed as long as the name has no separators and is not
            // a parent step.
            new WcfFileTransferRequest { Type = FileTypes.kToolImage, FileName = "42-image.v2.jpg", SerialNumber = "Z24AA001" }.Validate();
            // An integer that maps to no FileTypes member is refused.
            Assert.Throws<ArgumentException>(() => new WcfFileTransferRequest { Type = (FileTypes)(-7) }.Validate());
            // A log request whose start time falls after its end time is refused.
            Assert.Throws<ArgumentException>(() => new WcfFileTransferRequest
                { Type = FileTypes.kLogZip, StartTime = new DateTime(2024, 2, 1), EndTime = new DateTime(2024, 1, 1) }.Validate());
        }

        [Fact]
        public void ServiceParameterRanges()
        {
            // The minimum itself passes, and a passing call leaves the out error null.
            Assert.True(WcfServiceParametersValidator.ValidateDeviceBatteryControlShutdownDelay(WcfServiceParametersValidator.MIN_BATTERY_CONTROL_SHUTDOWN_DELAY_SECONDS, out var error));
            Assert.Null(error);
            Assert.False(WcfServiceParametersValidator.ValidateDeviceBatteryControlShutdownDelay(WcfServiceParametersValidator.MIN_BATTERY_CONTROL_SHUTDOWN_DELAY_SECONDS - 1, out error));
            // The error carries the rejected value as text, so one below the minimum shows as 59.
            Assert.Equal("59", error.Value);
            // A missing battery shutdown delay is an error, while a missing past-due length in the
            // lines below is accepted.
            Assert.False(WcfServiceParametersValidator.ValidateDeviceBatteryControlShutdownDelay(null, out _));
            Assert.False(WcfServiceParametersValidator.ValidateDeviceBatteryControlShutdownDelay(100000, out error));
            // Values above the range are reported as kMaxSize.
            Assert.Equal(ValidationErrorTypes.kMaxSize, error.Type);

            Assert.True(WcfServiceParametersValidator.ValidateIssuedToolsPastDueTimeLength(null, out _));
            Assert.True(WcfServiceParametersValidator.ValidateIssuedToolsPastDueTimeLength(480, out _));
            Assert.False(WcfServiceParametersValidator.ValidateIssuedToolsPastDueTimeLength(0, out _));
        }

        /// <summary>
        /// Stub field cache: for the Tool target it returns a numeric field and a text field, with
        /// IDs 1 and 2; other targets get an empty list. RefreshCache and Dispose do nothing.
        /// </summary>
        private class ToolFields : IUserDefinedFieldCacheProvider
        {
            public List<WcfUserDefinedField> GetUserDefinedFieldCache(UserDefinedFieldTargets target) =>
                target == UserDefinedFieldTargets.Tool
                    ? new List<WcfUserDefinedField>
                    {
                        new WcfUserDefinedField { ID = 1, Title = "Torque", DataType = UserDefinedFieldDataTypes.Numeric },
                        new WcfUserDefinedField { ID = 2, Title = "Note", DataType = UserDefinedFieldDataTypes.Text },
                    }
                    : new List<WcfUserDefinedField>();

            public void RefreshCache() { }
            public void Dispose() { }
        }

        [Fact]
        public void ToolUpdateRules()
        {
            // User01 holds a value that parses as a number for the numeric field, and User02 holds
            // free text for the text field, so no rule is broken.
            var good = new WcfToolUpdate { ToolID = 5, Tool = new WcfTool(5) { Quantity = 1, User01 = "12.5", User02 = "any text" } };
            var errors = WcfToolUpdateValidator.Validate(new List<WcfToolUpdate> { good }, null, false, new ToolFields(), 1);
            Assert.Empty(errors);

            // Each update breaks a different rule: 6 has nothing to change, 7 has a tool whose own
            // ID differs from ToolID and a non-numeric value for the numeric field, 9 updates an
            // issued tool, and 10 makes a kit tool its own child.
            var bad = new List<WcfToolUpdate>
            {
                new WcfToolUpdate { ToolID = 6 },
                new WcfToolUpdate { ToolID = 7, Tool = new WcfTool(8) { User01 = "twelve" } },
                new WcfToolUpdate { ToolID = 9, UpdateIssuedTool = true, IssuedTool = new WcfIssuedTool { ToolId = 9, EmployeeId = 3, LocationId = 4, Quantity = 1 } },
                new WcfToolUpdate { ToolID = 10, KitTools = new[] { new WcfToolsParentChild { ParentId = 10, ChildId = 10 } } },
            };
            errors = WcfToolUpdateValidator.Validate(bad, null, false, new ToolFields(), 1);
            Assert.Contains(errors, e => e.Id == 6 && e.Description == "empty tool update");
            Assert.Contains(errors, e => e.Id == 7 && e.Type == ValidationErrorTypes.StaleUpdate);
            // The rejected text is reported in the error's Value.
            Assert.Contains(errors, e => e.Id == 7 && e.Value == "twelve");
            Assert.Contains(errors, e => e.Id == 9);
            Assert.Contains(errors, e => e.Id == 10 && e.Field == FieldTypes.ToolParentIdentifier);
        }

        [Fact]
        public void LocationUpdateRules()
        {
            // A negative ID and a name of only whitespace each count as one error.
            var update = new WcfLocationUpdate { Location = new WcfLocation(LocationTypes.Area) { Id = -1, Name = " " } };
            var errors = WcfLocationUpdateValidator.Validate(update, null, false, false);
            Assert.Equal(2, errors.Count);

            update = new WcfLocationUpdate { Location = new WcfLocation(LocationTypes.Area) { Id = 12, Name = "Hangar" }, ParentId = 12 };
            // A location named as its own parent gives exactly one error.
            Assert.Single(WcfLocationUpdateValidator.Validate(update, null, false, false));

            update.ParentId = 1;
            Assert.Empty(WcfLocationUpdateValidator.Validate(update, null, false, false));
        }

        [Fact]
        public void EmployeeSignInRules()
        {
            var logInfo = new LogInfo(null, 8, DateTime.UtcNow);
            var update = new WcfEmployeeUpdate
            {
                Employee = new WcfEmployee { Id = 8, Deactivated = true, Badge = "1234", TemporaryBadge = new WcfTemporaryBadge { Badge = "1234" } },
                EmployeeAccess = new WcfEmployeeAccess { EmployeeId = 8, PwHash = "hash" },
            };
            var errors = WcfEmployeeUpdateValidator.ValidateAuthorization(update, logInfo);
            // The test expects two ValidLoginRequired errors for a deactivated employee whose
            // access record carries a password hash.
            Assert.Equal(2, errors.Count(e => e.Type == ValidationErrorTypes.ValidLoginRequired));
            // The badge equals the temporary badge, which yields a single IdCardConflict.
            Assert.Single(errors, e => e.Type == ValidationErrorTypes.IdCardConflict);

            update.Employee = new WcfEmployee { Id = 9, UserName = "jdoe", Badge = "1234" };
            // A different, active employee with a user name and no temporary badge passes.
            Assert.Empty(WcfEmployeeUpdateValidator.ValidateAuthorization(update, logInfo));
        }

        [Fact]
        public void CustomTextIsFormattedPerLanguage()
        {
            var status = new WcfCustomText { en = "Status", de = "Zustand" };
            var set = new WcfCustomText { en = "Set", de = "Setzen" };
            // The pattern is filled once per language with that language's text from each part.
            var text = WcfCustomText.CreateWcfCustomText(1027, "{0} ({1})", new List<WcfCustomText> { status, set });
            Assert.Equal(1027, text.Id);
            Assert.Equal("Status (Set)", text.en);
            Assert.Equal("Zustand (Setzen)", text.de);
            // Neither part has a Japanese text, so both placeholders are filled with empty text
            // and only the literal parts remain.
            Assert.Equal(" ()", text.ja);
        }

        [Fact]
        public void NewProfileIdReachesItsGrantings()
        {
            var update = new WcfProfilesGrantingUpdate
            {
                ProfileId = -1,
                ProfilesGranted = new[] { new WcfProfileGranting { GrantingProfileId = -1, TargetProfileId = 3 } },
            };
            // Assigning the method to an Action<int> shows that it fits a callback that takes only
            // the new ID.
            Action<int> callback = update.UpdateGrantingProfileId;
            // The placeholder ID -1 is replaced both on the update and on each granting that
            // referenced it.
            callback(17);
            Assert.Equal(17, update.ProfileId);
            Assert.Equal(17, ((WcfProfileGranting)update.ProfilesGranted[0]).GrantingProfileId);
        }

        /// <summary>
        /// Serializes with a DataContractSerializer for the declared type T and reads the stream
        /// back from the start. A derived object returns as its own type only if the base type's
        /// contract lists it as known.
        /// </summary>
        private static T RoundTrip<T>(T value)
        {
            var serializer = new DataContractSerializer(typeof(T));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                stream.Position = 0;
                return (T)serializer.ReadObject(stream);
            }
        }

        [Fact]
        public void DerivedRequestsCrossTheWireAsTheirBaseType()
        {
            WcfFileTransferRequest pull = new WcfAttachmentPullRequest
            {
                ObjectType = WcfAttachmentInfoTransferRequest.ObjectTypes.ToolObjectType, TypeIndex = 4, AttachmentId = 2, FileName = "manual.pdf",
            };
            var received = Assert.IsType<WcfAttachmentPullRequest>(RoundTrip(pull));
            // Type is never set here, so the derived request must supply kAttachmentZip itself.
            Assert.Equal(FileTypes.kAttachmentZip, received.Type);
            Assert.Equal(2, received.AttachmentId);

            WcfDbStreamRequest stream = new WcfToolDisplay_DropOffCandidate_StreamRequest { FilterByEmployeeId = 3, RequestingEmployeeId = 4 };
            // DataType is not set either, and the derived stream request must report ToolDisplay
            // after the round trip.
            Assert.Equal(DbStreamDataTypes.ToolDisplay, Assert.IsType<WcfToolDisplay_DropOffCandidate_StreamRequest>(RoundTrip(stream)).DataType);

            // An array declared with the base closure type must bring back its element as the
            // derived link type.
            var tree = RoundTrip(new WcfLocationClosure[] { new WcfLocationTreeLink { AncestorId = 1, DescendantId = 2, Depth = 1 } });
            Assert.IsType<WcfLocationTreeLink>(tree[0]);
        }

        [Fact]
        public void StreamedRowsSurviveBinarySerialization()
        {
            var rows = new List<WcfToolDisplay>
            {
                new WcfToolDisplay { Tool = new WcfTool(3) { Tag = "T3" }, DeviceLocationType = LocationTypes.ToolCrib },
                new WcfToolDisplay { Tool = new WcfTool(4), DeviceLocationType = LocationTypes.Kiosk },
            };
            var stream = new MemoryStream();
            // The filter keeps the tool crib row and drops the kiosk row, and the filtered list
            // must still pass BinaryFormatter, which requires every type in it to be marked
            // serializable.
            new BinaryFormatter().Serialize(stream, WcfToolDisplay_IssuedToolLockOut_StreamRequest.FilterByToolboxTools(rows));
            stream.Position = 0;
            var received = (List<WcfToolDisplay>)new BinaryFormatter().Deserialize(stream);
            Assert.Equal("T3", Assert.Single(received).Tool.Tag);
        }

        [Fact]
        public void SessionEndpointContractCarriesEveryClientsOperations()
        {
            // For a duplex contract, the description's operations include those of the callback
            // contract, so the On… callback names appear next to the service operations.
            var contract = ContractDescription.GetContract(typeof(IDeviceService));
            Assert.Equal(typeof(IDeviceServiceCallback), contract.CallbackContractType);
            var names = contract.Operations.Select(o => o.Name).ToList();
            Assert.Contains("AdminConnect", names);
            Assert.Contains("DropOffTools", names);
            Assert.Contains("JoinServiceStart", names);
            Assert.Contains("OnEmployeeUpdated", names);
            Assert.Contains("OnToolChangeUpdate", names);
            // Every callback operation must be one-way. Every other operation, except those ending
            // in LogOut, must declare exactly one fault.
            Assert.All(contract.Operations.Where(o => o.Name.StartsWith("On")), o => Assert.True(o.IsOneWay));
            Assert.All(contract.Operations.Where(o => !o.Name.StartsWith("On") && !o.Name.EndsWith("LogOut")), o => Assert.Single(o.Faults));

            var streaming = ContractDescription.GetContract(typeof(IFileStreamService));
            Assert.Equal(9, streaming.Operations.Count);
        }
    }
}
