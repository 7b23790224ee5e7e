/*
 * Declares the people-area tables and builds, once when the class is first used, the ordered T-SQL
 * that seeds them. The seed covers the service parameters, each protected profile with its
 * permissions, a Superuser and a WebService employee, the Superuser's hashed first password, and
 * an administrator profile for the Superuser at the root location. Every statement checks for its
 * row first, so rerunning the list on each start adds only what is missing and never overwrites
 * edited values. Later statements select rows that earlier ones insert, so the order of the list
 * matters.
 */
using System.Linq;
using ToolControlDatabase.TableFillers;
using ToolControlSystem.Enums;

namespace ToolControlDatabase
{
    public partial class TableCreation
    {
        private static readonly Table[] PeopleTables =
        {
            new Table("Employees", "ID INT IDENTITY(1,1) PRIMARY KEY", "CustomerID NVARCHAR(50) NULL", "UserName NVARCHAR(100) NULL",
                "Title NVARCHAR(50) NULL", "FirstName NVARCHAR(50) NULL", "MiddleInitial NVARCHAR(10) NULL", "LastName NVARCHAR(50) NULL",
                "Email NVARCHAR(256) NULL", "CellPhone NVARCHAR(50) NULL", "Carrier INT NULL", "Deactivated BIT NOT NULL DEFAULT 0",
                "HomeLocationID INT NOT NULL", "Language INT NOT NULL DEFAULT 0", "ImageUpdated DATETIME NULL"),
            new Table("Badges", "EmployeeID INT NOT NULL", "Badge NVARCHAR(50) NOT NULL", "Temporary BIT NOT NULL", "EndTime DATETIME NULL"),
            new Table("EmployeeAccess", "EmployeeID INT NOT NULL PRIMARY KEY", "PwHash NVARCHAR(100) NULL", "PwSalt NVARCHAR(50) NULL",
                "ForcePwChange BIT NOT NULL DEFAULT 0"),
            new Table("EmployeeTokens", "EmployeeID INT NOT NULL PRIMARY KEY", "IssuedAt BIGINT NOT NULL", "NotBefore BIGINT NOT NULL", "Expires BIGINT NOT NULL"),
            new Table("Groups", "ID INT IDENTITY(1,1) PRIMARY KEY", "Name NVARCHAR(100) NOT NULL", "Deactivated BIT NOT NULL DEFAULT 0", "HomeLocationID INT NOT NULL"),
            new Table("EmployeesGroups", "EmployeeID INT NOT NULL", "GroupID INT NOT NULL"),
            new Table("Profiles", "ID INT IDENTITY(1,1) PRIMARY KEY", "Name NVARCHAR(100) NOT NULL", "Protected BIT NOT NULL DEFAULT 0", "Deactivated BIT NOT NULL DEFAULT 0"),
            new Table("ProfilesPermissions", "ProfileID INT NOT NULL", "Permission INT NOT NULL"),
            new Table("ProfilesGranting", "GrantingProfileID INT NOT NULL", "TargetProfileID INT NOT NULL"),
            new Table("EmployeeLocationProfiles", "EmployeeID INT NOT NULL", "LocationID INT NOT NULL", "ProfileID INT NOT NULL"),
            new Table("GroupsLocationsProfiles", "GroupID INT NOT NULL", "LocationID INT NOT NULL", "ProfileID INT NOT NULL"),
            new Table("Parameters", "ID INT IDENTITY(1,1) PRIMARY KEY", "Name NVARCHAR(100) NOT NULL", "ValueText NVARCHAR(MAX) NULL", "ValueLong INT NULL",
                "ValueBoolean BIT NULL"),
        };

        /// <summary>
        /// The root location (the organisation) that default employees are homed at.
        /// </summary>
        private const int RootLocationId = 1;

        /// <summary>
        /// The super user's first password; the first sign-in must change it.
        /// </summary>
        private const string SuperuserPassword = "superuser";

        /// <summary>
        /// The Superuser must be inserted before SuperuserAccess and the administrator link select
        /// it, and the protected profiles must exist before that link. A protected profile gets
        /// permissions only while it has none at all, so a permission added to ProtectedProfiles
        /// later does not reach a database whose profile already has rows. Example: permissions 3
        /// and 7 give CROSS JOIN (VALUES (3), (7)), which inserts two ProfilesPermissions rows.
        /// Location 1 is written as a literal, and no foreign key ties it to Locations, so these
        /// rows can be written before LocationDefaults adds that location later in the same run.
        /// </summary>
        private static readonly string[] PeopleDefaults =
            new[]
            {
                Parameter(ParameterNamesService.SmtpHostName.ToString(), null, 25, false),
                Parameter(ParameterNamesService.SmtpFromName.ToString(), null, null, null),
                Parameter(ParameterNamesService.SmtpFromAddress.ToString(), null, null, null),
                Parameter(ParameterNamesService.SmtpUserName.ToString(), null, null, null),
                Parameter(ParameterNamesService.SmtpPassword.ToString(), null, null, null),
                Parameter(ParameterNamesService.VerificationRequired.ToString(), null, 1, null),
                Parameter(ParameterNamesService.CalibrationMaintenance.ToString(), null, 1, null),
                Parameter(ParameterNamesService.InspectionMaintenance.ToString(), null, 2, null),
                Parameter(ParameterNamesService.MaintenanceTypeDueDateID.ToString(), null, 1, null),
                Parameter(ParameterNamesService.MaintenanceTypeRoutineInspectionDueDateID.ToString(), null, 2, null),
                Parameter(ParameterNamesService.ToolUserDefined1LabelService.ToString(), "User Defined 1", null, null),
                Parameter(ParameterNamesService.ToolUserDefined2LabelService.ToString(), "User Defined 2", null, null),
                Parameter(Update.ServiceParametersDb.AuthenticationMode, null, 0, null),
                Parameter(Update.ServiceParametersDb.UserDomains, null, null, null),
                Parameter(Update.ServiceParametersDb.DeviceServiceAccess, null, null, null),
                Parameter(Update.ServiceParametersDb.DeviceServiceLockout, null, 3, false),
                Parameter(Update.ServiceParametersDb.DeviceServiceLockoutDuration, null, 5, null),
                Parameter(Update.ServiceParametersDb.CardScannerConfig, null, 0, null),
                Parameter(Update.ServiceParametersDb.MaintenanceDateLockout, null, null, false),
                Parameter(Update.ServiceParametersDb.DeviceBanner, null, null, null),
                Parameter(Update.ServiceParametersDb.DeviceBatteryControlShutdownDelaySeconds, null, 300, null),
                Parameter(Update.ServiceParametersDb.IssuedToolsPastDueTimeLength, null, null, null),
            }
            .Concat(ProfilesTableFiller.ProtectedProfiles.SelectMany(p => new[]
            {
                $"IF NOT EXISTS (SELECT 1 FROM Profiles WHERE Name = N'{p.Name}') INSERT INTO Profiles (Name, Protected, Deactivated) VALUES (N'{p.Name}', 1, 0)",
                "INSERT INTO ProfilesPermissions (ProfileID, Permission) SELECT p.ID, v.Permission FROM Profiles AS p CROSS JOIN (VALUES "
                    + string.Join(", ", p.Permissions.Select(id => $"({id})")) + $") AS v(Permission) WHERE p.Name = N'{p.Name}' AND p.Protected = 1"
                    + " AND NOT EXISTS (SELECT 1 FROM ProfilesPermissions AS pp WHERE pp.ProfileID = p.ID)",
            }))
            .Concat(new[]
            {
                Employee("Superuser", "superuser", "Super", "User"),
                Employee("WebService", null, "Web", "Service"),
                SuperuserAccess(),
                "INSERT INTO EmployeeLocationProfiles (EmployeeID, LocationID, ProfileID) SELECT e.ID, " + RootLocationId + ", p.ID FROM Employees AS e CROSS JOIN Profiles AS p"
                    + $" WHERE e.CustomerID = N'Superuser' AND p.Name = N'{ProfilesTableFiller.AdministratorName}' AND p.Protected = 1"
                    + " AND NOT EXISTS (SELECT 1 FROM EmployeeLocationProfiles AS x WHERE x.EmployeeID = e.ID)",
            })
            .ToArray();

        /// <summary>
        /// Builds one guarded insert for the Parameters table. A null text or number becomes SQL
        /// NULL, and the flag becomes NULL, 1 or 0. Example: Parameter("X", null, 25, false) yields
        /// VALUES (N'X', NULL, 25, 0). The guard checks Name only, so an existing row keeps
        /// whatever values it already has.
        /// </summary>
        private static string Parameter(string name, string text, int? number, bool? flag) =>
            $"IF NOT EXISTS (SELECT 1 FROM Parameters WHERE Name = N'{name}') INSERT INTO Parameters (Name, ValueText, ValueLong, ValueBoolean) VALUES (N'{name}', "
            + (text == null ? "NULL" : $"N'{text}'") + ", " + (number?.ToString() ?? "NULL") + ", " + (flag == null ? "NULL" : flag.Value ? "1" : "0") + ")";

        /// <summary>
        /// Guarded by CustomerID, which is also how the later statements find these rows. A null
        /// userName is stored as NULL, so WebService has no user name and is not counted by the
        /// database check in AuthenticationParametersValidator.
        /// </summary>
        private static string Employee(string customerId, string userName, string firstName, string lastName) =>
            $"IF NOT EXISTS (SELECT 1 FROM Employees WHERE CustomerID = N'{customerId}') INSERT INTO Employees (CustomerID, UserName, FirstName, LastName, Deactivated, HomeLocationID, Language)"
            + $" VALUES (N'{customerId}', " + (userName == null ? "NULL" : $"N'{userName}'") + $", N'{firstName}', N'{lastName}', 0, {RootLocationId}, 0)";

        private static string SuperuserAccess()
        {
            // A new salt is drawn each time the class initializes, but it is stored only when the
            // Superuser still has no EmployeeAccess row.
            var salt = SaltedHasher.NewSalt();
            // The password is first hashed with the fixed SaltedHasher.PasswordSalt, and that
            // result is hashed again with the per-row salt. Only the outer salt is stored in
            // PwSalt, so checking a password has to repeat both steps in this order.
            var hash = SaltedHasher.GetHash(SaltedHasher.GetHash(SuperuserPassword, SaltedHasher.PasswordSalt), salt);
            // Because the insert selects from Employees, nothing is inserted if the Superuser
            // employee row does not exist. It also inserts nothing once any EmployeeAccess row
            // exists for that employee.
            return $"INSERT INTO EmployeeAccess (EmployeeID, PwHash, PwSalt, ForcePwChange) SELECT e.ID, N'{hash}', N'{salt}', 1 FROM Employees AS e"
                + " WHERE e.CustomerID = N'Superuser' AND NOT EXISTS (SELECT 1 FROM EmployeeAccess AS a WHERE a.EmployeeID = e.ID)";
        }
    }
}
