/*
 * Runs the legacy migration tool's Program.Main end to end and checks what it writes. Run creates
 * a named database, runs LegacySchema plus an optional extra statement, and inserts each (table,
 * row) pair by reflection. It then calls Main with a connection string, site name, output folder
 * and image folder while capturing console output. The tests read the output back with
 * Serializer.ReadFromFiles and compare it with the inserted rows through Fields, a
 * property-by-property text form. The cases are a full run, boxes whose InactivityTimeout column
 * is missing or NULL, and the copying and counting of image files.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using BackEnd.Tests.Database;
using MigrationLegacyService;
using MigrationLegacyService.LegacyClasses;
using Xunit;

namespace BackEnd.Tests.Migration
{
    /// <summary>The migration tool run as a user runs it, on a legacy database made in the SQL Server stand-in.</summary>
    public class MigrationToolTests
    {
        /// <summary>
        /// Appended to both Boxes and Groups, so both tables carry the same settings columns.
        /// </summary>
        private const string Settings = "AuditImages NVARCHAR(50), DualAudit BIT, NotYourToolPrompt BIT, AutoLogoutTime FLOAT, CompleteOpens BIT, Deactivated BIT, " +
            "AutoLogoutEnabled BIT, WorkOrderEntryEnabled BIT, SecondLookKitVerify BIT, BoxAuditDrawerConfirm BIT, BoxAuditToolConfirm BIT, AudioAlertLevel INT, " +
            "ImageQuality INT, LogOutWarning INT, [Language] NVARCHAR(10), LocalFileServerId INT, ZoneId INT, InactivityTimeout INT, DrawerOpenTimeout INT, DrawerOpenLegacy BIT";

        /// <summary>The tables and columns the legacy readers use (StatusTypes without the later Ja, Ko and Zh names).</summary>
        private const string LegacySchema = "CREATE TABLE AdminProfiles (ProfileId INT, Name NVARCHAR(50)); CREATE TABLE BoxProfiles (ProfileId INT, Name NVARCHAR(50));" +
            "CREATE TABLE ApplyToAllParts (Id INT, PartNumber NVARCHAR(50), ToolName NVARCHAR(50), VerificationRequired BIT, ImageUpdated DATETIME);" +
            "CREATE TABLE Boxes (BoxId NVARCHAR(50), BoxName NVARCHAR(50), ComputerName NVARCHAR(50), [Port] INT, EmployeeId INT, InspectionDate DATETIME, Notes NVARCHAR(MAX), " +
            "SoftwareVersion NVARCHAR(20), HardwareConfig INT, InheritedOptions INT, " + Settings + ");" +
            "CREATE TABLE Groups (GroupId INT, Name NVARCHAR(50), OptionsEnabled BIT, " + Settings + ");" +
            "CREATE TABLE Employees (EmployeeId INT, EmployeeNumber NVARCHAR(50), [Password] NVARCHAR(100), ForcePasswordChange BIT, BadgeNumber NVARCHAR(50), Title NVARCHAR(50), " +
            "FirstName NVARCHAR(50), MiddleInitial NVARCHAR(1), LastName NVARCHAR(50), Deactivated BIT, Email NVARCHAR(100), CellPhone NVARCHAR(20), Carrier INT, ProfileId INT, " +
            "UserName NVARCHAR(50), ImageUpdated DATETIME, ZoneId INT, BiometricsUpdated DATETIME, BiometricsFaceUpdated DATETIME);" +
            "CREATE TABLE Boxes_Groups (SerialNumber NVARCHAR(50), GroupId INT); CREATE TABLE Boxes_ParentLocations (SerialNumber NVARCHAR(50), ParentId INT);" +
            "CREATE TABLE Employees_Boxes (EmployeeId INT, SerialNumber NVARCHAR(50), ProfileId INT); CREATE TABLE Employees_Groups (EmployeeId INT, GroupId INT, ProfileId INT);" +
            "CREATE TABLE Groups_ParentLocations (GroupId INT, ParentId INT); CREATE TABLE ParentLocations_ChildLocations (ParentId INT, ChildId INT);" +
            "CREATE TABLE ParentLocations (ParentId INT, Location NVARCHAR(50), Deactivated BIT, WorkOrderEntryEnabled BIT, ZoneId INT);" +
            "CREATE TABLE ChildLocations (ChildId INT, Location NVARCHAR(50), Deactivated BIT, WorkOrderEntryEnabled BIT, ZoneId INT);" +
            "CREATE TABLE CombinedMaintenance (ToolId INT, SerialNumber NVARCHAR(50), [Type] INT, DueDate DATETIME, [Interval] INT, Uses INT, Interval2 INT);" +
            "CREATE TABLE LocalFileServers (Id INT, ServerPath NVARCHAR(200), Notes NVARCHAR(MAX));" +
            "CREATE TABLE Notifications (NotificationId INT, EmployeeId INT, SerialNumber NVARCHAR(50), GroupId INT, Email BIT, [Text] BIT, EventId INT, EmployeeGroupId INT);" +
            "CREATE TABLE Parameters (ParametersKey INT, Name NVARCHAR(100), ValueText NVARCHAR(MAX), ValueDateTime DATETIME, ValueDouble FLOAT, ValueLong BIGINT, ValueBoolean BIT);" +
            "CREATE TABLE StatusTypes (Id INT, CommonNameEn NVARCHAR(50), CommonNameEs NVARCHAR(50), CommonNameFr NVARCHAR(50), CommonNameIt NVARCHAR(50), CommonNameDe NVARCHAR(50), " +
            "CommonNamePt NVARCHAR(50), AbbrvNameEn NVARCHAR(10), AbbrvNameEs NVARCHAR(10), AbbrvNameFr NVARCHAR(10), AbbrvNameIt NVARCHAR(10), AbbrvNameDe NVARCHAR(10), " +
            "AbbrvNamePt NVARCHAR(10), BackgroundColor NVARCHAR(20), BlockSetWhenPresent BIT, GenerateAlert BIT, HideIssuedToolState BIT, IssuedWarning BIT, ReturnClearPrompt BIT, " +
            "ReturnWarning BIT, RfidToolboxEnabled BIT, ToolboxEnabled BIT, ToolCribEnabled BIT);" +
            "CREATE TABLE ToolOriginalPartNumbers (OriginalPartNumber NVARCHAR(50), PartNumber NVARCHAR(50)); CREATE TABLE UserDomains ([Domain] NVARCHAR(50));" +
            "CREATE TABLE Zones (Id INT, Name NVARCHAR(50), Description NVARCHAR(200))";

        /// <summary>
        /// This folder is never created here. The runs that pass it still expect exit code 0.
        /// </summary>
        private static readonly string NoImages = Path.Combine(Path.GetTempPath(), "MigrationNoImages");

        /// <summary>
        /// The first employee sets most fields and the second sets only a few. The comparison
        /// therefore covers both populated values and the values left unset.
        /// </summary>
        private static readonly Employee[] Employees =
        {
            new Employee { EmployeeId = 1, EmployeeNumber = "E-1", Password = "hash", ForcePasswordChange = true, BadgeNumber = "B1", Title = "Mech", FirstName = "Ann",
                MiddleInitial = "Q", LastName = "Lee", Email = "ann@example.com", CellPhone = "555", Carrier = 2, ProfileId = 3, UserName = "alee",
                ImageUpdated = new DateTime(2020, 1, 2, 3, 4, 5), ZoneId = 4, BiometricsUpdated = new DateTime(2021, 6, 7), BiometricsFaceUpdated = new DateTime(2022, 8, 9, 10, 11, 12) },
            new Employee { EmployeeId = 2, EmployeeNumber = "E-2", Deactivated = true, ProfileId = 1 },
        };

        /// <summary>
        /// The timeout is a parameter so one test can leave it null. Insert then omits that column,
        /// and the legacy row holds NULL or lacks the column entirely.
        /// </summary>
        private static Box NewBox(int? inactivityTimeout) => new Box
        {
            BoxId = "SN-100", BoxName = "Crib", ComputerName = "PC1", Port = 8001, EmployeeId = 1, InspectionDate = new DateTime(2019, 5, 5), SoftwareVersion = "3.2",
            HardwareConfig = 7, InheritedOptions = 5, DualAudit = true, AutoLogoutTime = 2.5, AutoLogoutEnabled = false, AudioAlertLevel = 3, ImageQuality = 80,
            LogOutWarning = 10, Language = "fr", LocalFileServerId = 1, InactivityTimeout = inactivityTimeout, DrawerOpenTimeout = 60, DrawerOpenLegacy = true,
        };

        private static readonly Group[] Groups =
        {
            new Group { GroupId = 9, Name = "Line 1", OptionsEnabled = true, AuditImages = "all", CompleteOpens = true, AutoLogoutTime = 1, AudioAlertLevel = 1,
                ZoneId = 4, InactivityTimeout = 30, DrawerOpenTimeout = 45, DrawerOpenLegacy = false },
        };

        [Fact]
        public void ToolRunWritesFilesThatReadBackWithTheLegacyRows()
        {
            var box = NewBox(120);
            // Rows are boxed as object so Insert reflects over each row's runtime type. The first
            // element of each pair names the table.
            var (exit, _, folder) = Run("MigrationToolRun", "", NoImages, Employees.Select(e => ("Employees", (object)e))
                .Concat(Groups.Select(g => ("Groups", (object)g))).Append(("Boxes", box)).ToArray());

            Assert.Equal(0, exit);
            var data = Serializer.ReadFromFiles(folder);
            // ServiceName comes from the second argument Run passes to Main.
            Assert.Equal("Legacy site", data.ServiceName);
            // Fields sorts the row strings, so the order in which the tool wrote rows does not
            // matter, only their property values.
            Assert.Equal(Fields(Employees), Fields(data.EmployeeList));
            Assert.Equal(Fields(new[] { box }), Fields(data.BoxList));
            Assert.Equal(Fields(Groups), Fields(data.GroupList));
            // No Zones rows were inserted, so the tool writes an empty zone list.
            Assert.Empty(data.ZoneList);
        }

        [Fact]
        public void BoxesWithoutInactivityTimeoutStillImport()
        {
            var box = NewBox(null);
            // The leading semicolon makes the change a separate statement after LegacySchema. The
            // box's timeout is null, so Insert never names the dropped column, and the read-back
            // box must still match with a null timeout.
            var (exit, _, folder) = Run("MigrationOldBoxes", ";ALTER TABLE Boxes DROP COLUMN InactivityTimeout", NoImages, ("Boxes", box));

            Assert.Equal(0, exit);
            Assert.Equal(Fields(new[] { box }), Fields(Serializer.ReadFromFiles(folder).BoxList));

            // The columns exist but hold NULL.
            var group = new Group { GroupId = 9, Name = "Line 1" };
            (exit, _, folder) = Run("MigrationNullTimeouts", "", NoImages, ("Boxes", box), ("Groups", group));

            Assert.Equal(0, exit);
            var data = Serializer.ReadFromFiles(folder);
            Assert.Equal(Fields(new[] { box }), Fields(data.BoxList));
            // The NULL columns must come back as the group's unset property values.
            Assert.Equal(Fields(new[] { group }), Fields(data.GroupList));
        }

        [Fact]
        public void OnlyTheTopLevelJpgFilesOfTheImageFoldersAreCopiedAndCounted()
        {
            var images = Path.Combine(Path.GetTempPath(), "MigrationImagesLegacy");
            // Files left by an earlier run would change the copy counts, so the folder is rebuilt
            // from scratch.
            if (Directory.Exists(images))
            {
                Directory.Delete(images, true);
            }
            // EmployeeImages gets two top-level jpgs in different letter case, a txt file and a
            // jpg in a subfolder. ToolImages gets one jpg, and no AliasImages folder is made.
            foreach (var file in new[] { "EmployeeImages/1.jpg", "EmployeeImages/2.JPG", "EmployeeImages/readme.txt", "EmployeeImages/old/3.jpg", "ToolImages/40.jpg" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(images, file)));
                File.WriteAllText(Path.Combine(images, file), file);
            }

            var (exit, output, folder) = Run("MigrationImages", "", images);

            Assert.Equal(0, exit);
            // Only 1.jpg and 2.JPG count. The txt file and old/3.jpg are skipped, and the
            // extension match ignores case.
            Assert.Contains("EmployeeImages: 2 files copied", output);
            Assert.Contains("ToolImages: 1 files copied", output);
            Assert.Contains("AliasImages: 0 files copied", output);
            Assert.Equal(new[] { "1.jpg", "2.JPG" }, Directory.GetFiles(Path.Combine(folder, "EmployeeImages")).Select(Path.GetFileName).OrderBy(n => n));
            // Each file's text is its own relative path, which proves that the right source file
            // was copied.
            Assert.Equal("ToolImages/40.jpg", File.ReadAllText(Path.Combine(folder, "ToolImages", "40.jpg")));
            // Listing AliasImages throws if the folder is missing, so this also requires the tool
            // to create it, even though it had no source folder.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(folder, "AliasImages")));
        }

        /// <summary>Makes the legacy database, runs Program.Main on it and returns the exit code, console output and output folder.</summary>
        private static (int Exit, string Output, string Folder) Run(string database, string schemaChange, string images, params (string Table, object Row)[] rows)
        {
            // The connection is disposed before Main runs, so Main reads through its own
            // connection.
            using (var c = StandIn.Open(StandIn.NewDatabase(database)))
            {
                StandIn.Execute(c, LegacySchema + schemaChange);
                foreach (var (table, row) in rows)
                {
                    Insert(c, table, row);
                }
            }
            var folder = Path.Combine(Path.GetTempPath(), database + "Output");
            // The output folder is named after the database and cleared first, so only this run's
            // files are read back.
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            var console = Console.Out;
            var output = new StringWriter();
            // Everything Main writes to the console is captured for the assertions on output. The
            // finally block puts the original writer back even if Main throws.
            Console.SetOut(output);
            try
            {
                // The argument order is connection string, site name, output folder, then image
                // folder.
                var exit = Program.Main(new[] { $"Data Source={StandIn.Server};Initial Catalog={database};User ID=sa;Password={StandIn.SaPassword}", "Legacy site", folder, images });
                return (exit, output.ToString(), folder);
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        private static void Insert(DbConnection connection, string table, object row)
        {
            // Only properties with non-null values become columns. Unset nullable fields stay
            // NULL, and a dropped column is never named when its value is null.
            var columns = row.GetType().GetProperties().Where(p => p.GetValue(row) != null).ToList();
            using (var command = connection.CreateCommand())
            {
                // Column names are bracketed because some of them, such as Port, Password and
                // Language, clash with SQL keywords. Each value goes in through a parameter named
                // after its property.
                command.CommandText = $"INSERT INTO {table} ({string.Join(", ", columns.Select(p => $"[{p.Name}]"))}) VALUES ({string.Join(", ", columns.Select(p => "@" + p.Name))})";
                // SqlParameter objects are added, so the connection must come from SqlClient.
                command.Parameters.AddRange(columns.Select(p => new SqlParameter("@" + p.Name, p.GetValue(row))).ToArray());
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Each row becomes "Name=value" pairs joined by "|", over the public properties of T. The
        /// rows are sorted and joined with newlines, so two lists with the same rows in any order
        /// give the same string.
        /// </summary>
        private static string Fields<T>(IEnumerable<T> rows) =>
            string.Join("\n", rows.Select(r => string.Join("|", typeof(T).GetProperties().Select(p => $"{p.Name}={p.GetValue(r)}"))).OrderBy(s => s));
    }
}
