/*
 * Tests report generation against one shared database seeded by the ReportDatabase fixture.
 * Standard and custom reports are built, their rows limited to active records under location A,
 * and exported as HTML or MIME HTML in the request's culture and time zone. Export follows the
 * scheduled-report chain: ReportFactory creates the report, headers and data are fetched, a
 * standard section report is built from the shown headers, and the exported file is read back. One
 * test inserts a daily schedule that falls due shortly and waits for ScheduledReportQueue to mail
 * it through a ServiceInfo that records the mail rather than sending it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using BackEnd.Tests.Database;
using Microsoft.Practices.Composite.Events;
using ToolControlService;
using ToolControlSystem;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf.Reports;
using ToolControlDatabase;
using ToolControlReports;
using ToolControlReports.Nodes;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Xunit;

namespace BackEnd.Tests.Reports
{
    /// <summary>
    /// A database made by DbUpdater with rows for the reports: location A with B under it and C
    /// apart; a tool homed at B (issued, with an event) and one at C; a deactivated tool and
    /// employee.
    /// </summary>
    public class ReportDatabase : IDisposable
    {
        /// <summary>
        /// Set once in the constructor and read by every test.
        /// </summary>
        public readonly DbConnectionStringBuilder ConnectionString;
        public readonly int LocationA;
        public readonly int Ada;
        /// <summary>
        /// Export output goes here, and so do the scheduled run's files once the program data
        /// override points here; Dispose removes the folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "ReportTests-" + Guid.NewGuid().ToString("N"));

        public ReportDatabase()
        {
            ConnectionString = DalFactory.CreateSqlDatabaseConnectionString(StandIn.Server, StandIn.NewDatabase("ReportTests"), "sa", StandIn.SaPassword);
            // The schema exists before the fixture connects to insert rows.
            new DbUpdater(ConnectionString).DbUpdate();
            Directory.CreateDirectory(Folder);
            using (var c = DalFactory.GetDbConnection(ConnectionString))
            {
                c.Open();
                // Each insert is followed by SCOPE_IDENTITY in the same batch, so Add returns the
                // new row's identity; the parameters come as name, value pairs.
                int Add(string sql, params object[] p) => Convert.ToInt32(DbRows.Scalar(c, sql + "; SELECT CAST(SCOPE_IDENTITY() AS INT)", p));
                int Location(string name) => Add("INSERT INTO Locations (Name, CustomerID, LocationType, Deactivated) VALUES (@n, NULL, 0, 0)", "@n", name);
                // Closure rows pair every ancestor with each descendant and the depth between
                // them, each location with itself at depth 0; here A is B's parent at depth 1, and
                // C has only itself.
                void Closure(int ancestor, int descendant, int depth) =>
                    DbRows.Execute(c, "INSERT INTO LocationsClosure (Ancestor, Descendant, Depth) VALUES (@a, @d, @depth)", "@a", ancestor, "@d", descendant, "@depth", depth);
                int Tool(int master, int home, bool deactivated, string tag)
                {
                    // Home and device location are both set to the home location.
                    var id = Add("INSERT INTO Tools (MasterToolID, HomeLocationID, DeviceLocationID, Deactivated) VALUES (@m, @h, @h, @d)", "@m", master, "@h", home, "@d", deactivated);
                    DbRows.Execute(c, "INSERT INTO Tags (ToolID, Tag) VALUES (@t, @tag)", "@t", id, "@tag", tag);
                    return id;
                }
                // Every employee's home is LocationA, so LocationA must be assigned before
                // Employee is called.
                int Employee(string number, string first, string last, bool deactivated) =>
                    Add("INSERT INTO Employees (CustomerID, FirstName, LastName, Email, Deactivated, HomeLocationID) VALUES (@c, @f, @l, @m, @d, @h)",
                        "@c", number, "@f", first, "@l", last, "@m", first.ToLowerInvariant() + "@example.com", "@d", deactivated, "@h", LocationA);

                LocationA = Location("Crib A");
                var b = Location("Bay B");
                var other = Location("Other C");
                Closure(LocationA, LocationA, 0);
                Closure(b, b, 0);
                Closure(LocationA, b, 1);
                Closure(other, other, 0);
                var wrench = Add("INSERT INTO MasterTools (PartNumber, Description) VALUES (N'PN-100', N'Torque wrench')");
                var caliper = Add("INSERT INTO MasterTools (PartNumber, Description) VALUES (N'PN-200', N'Caliper')");
                var atB = Tool(wrench, b, false, "TAG-1");
                var atOther = Tool(caliper, other, false, "TAG-2");
                // The deactivated TAG-3 at A lets the Tools report show that deactivated tools are
                // left out.
                Tool(wrench, LocationA, true, "TAG-3");
                Ada = Employee("E-001", "Ada", "Lovelace", false);
                Employee("E-002", "Old", "Timer", true);
                // Both active tools are issued to Ada at their own locations, stored at 12:00;
                // only the one at B lies under A.
                foreach (var tool in new[] { atB, atOther })
                {
                    DbRows.Execute(c, "INSERT INTO IssuedTools (ToolID, LoggingToolID, EmployeeID, IssuedTime, LocationID, WorkOrder) VALUES (@t, @t, @e, @time, @l, N'WO-7')",
                        "@t", tool, "@e", Ada, "@time", new DateTime(2024, 3, 1, 12, 0, 0), "@l", tool == atB ? b : other);
                }
                // One event per tool, and only the event at B falls under location A.
                DbRows.Execute(c, "INSERT INTO EventLog (EventTime, ActionID, DataType, ToolID, EmployeeID, LocationSourceID, Data) VALUES (@time, @a, 0, @t, @e, @s, N'checked')",
                    "@time", new DateTime(2024, 3, 1, 12, 30, 0), "@a", LogActions.StatusChanged, "@t", atB, "@e", Ada, "@s", b);
                DbRows.Execute(c, "INSERT INTO EventLog (EventTime, ActionID, DataType, ToolID, EmployeeID, LocationSourceID, Data) VALUES (@time, @a, 0, @t, @e, @s, N'elsewhere')",
                    "@time", new DateTime(2024, 3, 1, 13, 0, 0), "@a", LogActions.ShutDown, "@t", atOther, "@e", Ada, "@s", other);
            }
        }

        /// <summary>
        /// Every request uses German culture, Berlin time, location A and the fixture's database;
        /// xml stays null for standard reports.
        /// </summary>
        public WcfReportRequestData Request(ReportTypes type, string xml = null) =>
            new WcfReportRequestData(type, ConnectionString, "de-DE", "Europe/Berlin", LocationA, xml, 7, false);

        /// <summary>
        /// Only the folder is removed; the database stays on the server.
        /// </summary>
        public void Dispose() => Directory.Delete(Folder, true);
    }

    /// <summary>
    /// In the static-state collection: the scheduled report is written under the program data folder.
    /// </summary>
    [Collection("Static state")]
    public class ReportTests : IClassFixture<ReportDatabase>
    {
        /// <summary>
        /// Records each e-mail in a blocking collection, so a test can wait for a send with a
        /// timeout.
        /// </summary>
        private class ServiceInfo : IServiceInfo, IEmailSupport
        {
            public readonly BlockingCollection<(string Subject, string Body, string[] To, string Path, bool Inline)> Sent =
                new BlockingCollection<(string, string, string[], string, bool)>();

            public DbConnectionStringBuilder DbConnectionString { get; set; }
            public IEventAggregator ServiceEventAggregator { get; } = new EventAggregator();
            /// <summary>
            /// The object acts as its own e-mail manager.
            /// </summary>
            public IEmailSupport EmailManager => this;
            public IUserDefinedFieldCacheProvider UserDefinedFieldCache => null;

            public void SendEmail(string subject, string body, string[] to) => Sent.Add((subject, body, to, null, false));

            /// <summary>
            /// Keeps the attachment path and the inline flag, but drops deleteAttachment.
            /// </summary>
            public void SendEmail(string subject, string body, string[] to, string path, bool deleteAttachment, bool inline) =>
                Sent.Add((subject, body, to, path, inline));

            public void Dispose()
            {
            }
        }

        private readonly ReportDatabase mDb;

        public ReportTests(ReportDatabase db)
        {
            mDb = db;
        }

        /// <summary>
        /// The scheduled-report path: standard report, shown headers only, exported to a file.
        /// </summary>
        private string Export(WcfReportRequestData request, ReportNodes nodes, ReportAttachmentTypes type, out string extension)
        {
            var report = ReportFactory.CreateReport(request, nodes);
            var headers = report.GetReportHeaders(false, false, out _);
            var data = report.GetReportData(headers, request);
            // Headers flagged NotForDisplay, such as the tool ID, are left out of the section;
            // every export type except HTML renders all pages.
            var section = ReportFactory.CreateStandardSectionReport(report, headers.Where(h => !h.NotForDisplay).ToList(), data,
                new CultureInfo(request.DateTimeFormat), TimeZoneInfo.FindSystemTimeZoneById(request.TimeZoneId),
                new WcfLocation(LocationTypes.ToolCrib) { Name = "Crib A", CustomerId = "CA-1" }, reportAllPages: type != ReportAttachmentTypes.HTML);
            // A fresh GUID file name per export; ExportReport returns the extension it appended to
            // the path.
            var path = Path.Combine(mDb.Folder, Guid.NewGuid().ToString("N"));
            extension = ReportFactory.ExportReport(section, type, path, true, false);
            return File.ReadAllText(path + extension);
        }

        [Fact]
        public void IssuedToolsUnderTheLocationAreExportedAsAnHtmlTableInTheRequestsZoneAndCulture()
        {
            var html = Export(mDb.Request(ReportTypes.IssuedTools), null, ReportAttachmentTypes.HTML, out var extension);

            // The stored 12:00 issue time shows as 13:00 because the section converts it to Berlin
            // time, one hour ahead of UTC at that time of year, and formats it day.month.year in
            // German culture.
            Assert.Equal(".html", extension);
            Assert.StartsWith("<!DOCTYPE html>", html);
            Assert.Contains("<p>Crib A (CA-1)</p>", html);
            Assert.Contains("<th>Part number</th><th>Description</th><th>Tag</th><th>Employee number</th><th>Last name</th>", html);
            Assert.DoesNotContain("<th>Tool ID</th>", html);
            Assert.Contains("<td>PN-100</td><td>Torque wrench</td><td>TAG-1</td><td>E-001</td><td>Lovelace</td><td>Ada</td><td>01.03.2024 13:00</td><td>Bay B</td><td>WO-7</td>", html);
            // The caliper's tool is at C, outside A's closure, so its part number is absent.
            Assert.DoesNotContain("PN-200", html);
        }

        [Fact]
        public void CustomEventLogReportSelectsItsColumnsAndIsExportedAsMimeHtml()
        {
            // Colour names no field of the event log report, so it is reported in the header error
            // and left out of the table.
            var nodes = new ReportNodes
            {
                Title = "Crib activity",
                Columns = new List<ColumnNode>
                {
                    new ColumnNode { Field = "Action" }, new ColumnNode { Field = "Tag" }, new ColumnNode { Field = "Data", Caption = "Note" }, new ColumnNode { Field = "Colour" },
                },
            };
            // The nodes travel in the request as DataContract XML, the form a saved custom report
            // takes.
            var xml = new StringWriter();
            using (var writer = XmlWriter.Create(xml))
            {
                new DataContractSerializer(typeof(ReportNodes)).WriteObject(writer, nodes);
            }
            var request = mDb.Request(ReportTypes.EventLog, xml.ToString());

            var rows = ReportFactory.GetReportData(request);
            var row = Assert.Single(rows);
            // Only one event lies under A; after the first column, the row holds Action as display
            // text, then Tag and Data.
            Assert.Equal(new[] { "Status Changed", "TAG-1", "checked" }, row.Skip(1));

            // The XML is parsed back and passed to CreateReport explicitly, because Export takes
            // parsed nodes rather than reading the request XML.
            var parsed = AbstractReport.DataContractDeserializeReportNodes(request.ReportXmlString);
            ReportFactory.CreateReport(request, parsed).GetReportHeaders(false, false, out var writeError);
            Assert.Contains("Colour", writeError);
            var mht = Export(request, parsed, ReportAttachmentTypes.MIMEHTML, out var extension);
            Assert.Equal(".mht", extension);
            Assert.StartsWith("MIME-Version: 1.0\r\nContent-Type: multipart/related;", mht);
            Assert.Contains("<title>Crib activity</title>", mht);
            // The caption "Note" replaces the Data field's name in the header.
            Assert.Contains("<tr><th>Action</th><th>Tag</th><th>Note</th></tr>\r\n<tr><td>Status Changed</td><td>TAG-1</td><td>checked</td></tr>", mht);
            Assert.DoesNotContain("elsewhere", mht);
        }

        [Fact]
        public void SavedScheduleFallingDueIsMailedToItsEmployeeWithTheReportAsTheMimeHtmlBody()
        {
            var zone = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");
            int id;
            using (var c = DalFactory.GetDbConnection(mDb.ConnectionString))
            {
                c.Open();
                // FirstRunTime is stored as Berlin local time thirty seconds ahead, so the daily
                // schedule falls due within the wait below.
                id = Convert.ToInt32(DbRows.Scalar(c, "INSERT INTO ScheduledReports (Description, ReportStandardId, LocationId, DestEmployeeId, AttachmentType, DateTimeFormat, Language, " +
                    "TimeZoneId, FirstRunTime, Frequency, RepeatEvery) VALUES (N'Issued today', @type, @l, @e, @a, N'de-DE', 0, N'Europe/Berlin', @first, @daily, 1); SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    "@type", ReportTypes.IssuedTools, "@l", mDb.LocationA, "@e", mDb.Ada, "@a", ReportAttachmentTypes.MIMEHTML,
                    "@first", TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow.AddSeconds(30), zone), "@daily", ReportScheduleFrequency.Daily));
            }
            // The queue writes its report file under the program data folder, so the override
            // points at the fixture folder for the run and is restored in finally.
            var oldOverride = FileTypesLocator.ProgramDataFolderOverride;
            FileTypesLocator.ProgramDataFolderOverride = mDb.Folder;
            try
            {
                var info = new ServiceInfo { DbConnectionString = mDb.ConnectionString };
                using (var queue = new ScheduledReportQueue(info))
                {
                    // Tells the queue about the new schedule ID, which makes it pick the schedule
                    // up.
                    queue.OnScheduledReportUpdated(id);
                    // Waits up to 60 seconds for the send. The subject is the schedule's
                    // description, and the mail goes to Ada's address with the .mht report inline.
                    Assert.True(info.Sent.TryTake(out var mail, TimeSpan.FromSeconds(60)));
                    Assert.Equal("Issued today", mail.Subject);
                    Assert.Equal(new[] { "ada@example.com" }, mail.To);
                    Assert.True(mail.Inline);
                    Assert.EndsWith(".mht", mail.Path);
                    // The mailed body holds the same row as the HTML export, on an indented line.
                    Assert.Contains("\n  <tr><td>PN-100</td><td>Torque wrench</td><td>TAG-1</td><td>E-001</td><td>Lovelace</td><td>Ada</td><td>01.03.2024 13:00</td>", mail.Body);
                }
            }
            finally
            {
                FileTypesLocator.ProgramDataFolderOverride = oldOverride;
            }
        }

        /// <summary>
        /// Each case names one value that must appear and one that must not: TAG-2 is at C outside
        /// A, TAG-3 is deactivated, and Timer is the deactivated employee; Bay B shows that a
        /// tool's location is listed.
        /// </summary>
        [Theory]
        [InlineData(ReportTypes.Tools, "TAG-1", "TAG-2")]
        [InlineData(ReportTypes.Tools, "Bay B", "TAG-3")]
        [InlineData(ReportTypes.Employees, "Lovelace", "Timer")]
        public void StandardReportRowsHoldOnlyActiveRowsUnderTheLocation(ReportTypes type, string shown, string left)
        {
            // Rows are flattened into one list of cell values, so a match doesn't depend on which
            // column holds it.
            var values = ReportFactory.GetReportData(mDb.Request(type)).SelectMany(r => r).ToList();

            Assert.Contains(shown, values);
            Assert.DoesNotContain(left, values);
        }
    }
}
