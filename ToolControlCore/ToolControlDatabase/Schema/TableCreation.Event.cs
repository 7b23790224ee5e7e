/*
 * Declares the event-area tables: the event log, pending updates, notifications, reports and their
 * schedules, shifts, local file servers, and customizations with their employee and location
 * links. They come last in TableCreation.Tables, so a new database creates them after the people,
 * location and tool tables, and an upgrade checks them last.
 */
namespace ToolControlDatabase
{
    public partial class TableCreation
    {
        /// <summary>
        /// No column here carries a FOREIGN KEY, so rows refer to employees, tools, devices and
        /// locations by plain INT values that the database does not check. EventLog is the only
        /// table in this list with a BIGINT identity; the others use INT. The two Customizations
        /// link tables have no key, so the schema does not stop the same pair from being stored
        /// twice.
        /// </summary>
        private static readonly Table[] EventTables =
        {
            new Table("EventLog", "ID BIGINT IDENTITY(1,1) PRIMARY KEY", "EventTime DATETIME NOT NULL", "ActionID INT NOT NULL", "DataType INT NOT NULL",
                "DataIDWas INT NULL", "DataIDIs INT NULL", "Data NVARCHAR(MAX) NULL", "EmployeeID INT NULL", "AffectedEmployeeID INT NULL", "GroupID INT NULL",
                "ToolID INT NULL", "DeviceID INT NULL", "Drawer INT NULL", "RoiID INT NULL", "LocationSourceID INT NULL", "LocationDestID INT NULL",
                "LocationGenericID INT NULL", "ParentSourceID INT NULL", "ParentDestID INT NULL", "ParentAffEmpID INT NULL", "ParentGroupID INT NULL",
                "Quantity DECIMAL(18,4) NULL", "WorkOrder NVARCHAR(100) NULL"),
            new Table("PendingUpdates", "ID INT IDENTITY(1,1) PRIMARY KEY", "UpdateType INT NOT NULL", "UpdateId INT NOT NULL", "LocationId INT NOT NULL",
                "ToolId INT NOT NULL", "SecondaryId INT NOT NULL", "TimeUpdated DATETIME NOT NULL"),
            new Table("Notifications", "ID INT IDENTITY(1,1) PRIMARY KEY", "LocationId INT NOT NULL", "StatusTypeId INT NOT NULL", "EmployeeId INT NULL",
                "GroupId INT NULL"),
            new Table("Reports", "ID INT IDENTITY(1,1) PRIMARY KEY", "ReportType INT NOT NULL", "Data NVARCHAR(MAX) NULL"),
            new Table("ScheduledReports", "ID INT IDENTITY(1,1) PRIMARY KEY", "Description NVARCHAR(200) NULL", "ReportStandardId INT NULL",
                "ReportCustomId INT NULL", "LocationId INT NOT NULL", "DestEmployeeId INT NULL", "DestGroupId INT NULL", "AttachmentType INT NOT NULL",
                "DateTimeFormat NVARCHAR(20) NULL", "Language INT NOT NULL", "TimeZoneId NVARCHAR(100) NOT NULL", "FirstRunTime DATETIME NOT NULL",
                "Frequency INT NOT NULL", "RepeatEvery INT NOT NULL"),
            new Table("Shifts", "ID INT IDENTITY(1,1) PRIMARY KEY", "Name NVARCHAR(100) NOT NULL"),
            new Table("LocalFileServers", "ID INT IDENTITY(1,1) PRIMARY KEY", "ServerPath NVARCHAR(400) NOT NULL", "Notes NVARCHAR(MAX) NULL"),
            new Table("Customizations", "ID INT IDENTITY(1,1) PRIMARY KEY", "Name NVARCHAR(100) NOT NULL", "Data NVARCHAR(MAX) NULL"),
            new Table("CustomizationsEmployees", "EmployeeID INT NOT NULL", "CustomizationID INT NOT NULL"),
            new Table("CustomizationsLocations", "LocationID INT NOT NULL", "CustomizationID INT NOT NULL"),
        };
    }
}
