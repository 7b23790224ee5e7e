/*
 * Declares the tool-area tables. They cover master tool records with their maintenance rules,
 * user-defined fields and parent/child links; individual tools with tags, status, maintenance
 * counters and issue records; personal tools, tracking bags and in-process records; and lookup
 * tables for units, verifications, certifications, status and audit types. The default rows come
 * from StatusTypeDefaults and run after the people and location defaults.
 */
using ToolControlDatabase.Constants;

namespace ToolControlDatabase
{
    public partial class TableCreation
    {
        /// <summary>
        /// Shared identity column for most tool tables. IDs start at 1 and grow by 1, so the first
        /// row of a new table gets ID 1.
        /// </summary>
        private const string cToolIdentity = "ID INT IDENTITY(1,1) PRIMARY KEY";
        /// <summary>
        /// Holds only a type, so each use puts the column name first: "Name " + cToolText gives
        /// "Name NVARCHAR(255) NULL". Table.ColumnName takes the text before the first space, and
        /// DbUpdater compares that word when it adds missing columns.
        /// </summary>
        private const string cToolText = "NVARCHAR(255) NULL";

        /// <summary>
        /// Many NOT NULL columns here carry DEFAULT 0, so DbUpdater can add them to tables that
        /// already hold rows. StatusTypes.ID has no IDENTITY, so every row inserted there must
        /// supply its own ID. CustomTexts holds one nullable text column per language code, en
        /// through zh, beside a Localized flag. IssuedTools is keyed by ToolID, so a tool can have
        /// at most one issue row at a time. The quantity columns use DECIMAL(18,4), which keeps
        /// four decimal places.
        /// </summary>
        private static readonly Table[] ToolTables =
        {
            new Table("CustomTexts", cToolIdentity, "Localized BIT NOT NULL DEFAULT 0", "en " + cToolText, "de " + cToolText, "es " + cToolText, "fr " + cToolText,
                "it " + cToolText, "ja " + cToolText, "ko " + cToolText, "pt " + cToolText, "zh " + cToolText),
            new Table("Units", cToolIdentity, "CustomTextID INT NULL", "AllowDecimals BIT NOT NULL DEFAULT 0"),
            new Table("MaintenanceTypes", cToolIdentity, "CustomTextID INT NULL"),
            new Table("Verifications", cToolIdentity, "Name " + cToolText, "Description " + cToolText, "CustomTextID INT NULL",
                "DualUserVerify BIT NOT NULL DEFAULT 0", "ImageUpdated DATETIME NULL", "SoundUpdated DATETIME NULL"),
            new Table("Certifications", cToolIdentity, "Name " + cToolText),
            new Table("StatusTypes", "ID INT PRIMARY KEY", "NameTextID INT NULL", "AbbrevTextID INT NULL", "Background NVARCHAR(20) NULL",
                "Behavior INT NOT NULL DEFAULT 0", "SupportedDevices INT NOT NULL DEFAULT 0", "Protected BIT NOT NULL DEFAULT 0"),
            new Table("AuditTypes", cToolIdentity, "Name " + cToolText),
            new Table("AuditTypesLocations", "AuditTypeID INT NOT NULL", "LocationID INT NOT NULL"),
            new Table("AuditTypesMaintenanceTypes", "AuditTypeID INT NOT NULL", "MaintenanceTypeID INT NOT NULL"),
            new Table("AuditTypesStatusTypes", "AuditTypeID INT NOT NULL", "StatusTypeID INT NOT NULL"),
            new Table("UserDefinedFields", cToolIdentity, "Title " + cToolText, "TargetTable INT NOT NULL DEFAULT 0", "DataType INT NOT NULL DEFAULT 0"),
            new Table("MasterTools", cToolIdentity, "PartNumber NVARCHAR(100) NULL", "Description " + cToolText, "IssueBehavior INT NOT NULL DEFAULT 0",
                "IssueUnit INT NOT NULL DEFAULT 0", "IssueVerify INT NULL", "ReturnVerify INT NULL", "DefaultTolerance INT NOT NULL DEFAULT 0",
                "ImageUpdated DATETIME NULL", "Deactivated BIT NOT NULL DEFAULT 0"),
            new Table("MasterToolsUserDefinedFields", "MasterToolID INT NOT NULL", "UserDefinedFieldID INT NOT NULL", "Value " + cToolText),
            new Table("MasterToolsParentChild", "ParentID INT NOT NULL", "ChildID INT NOT NULL", "LocationGenericsID INT NULL",
                "MinQuantity INT NOT NULL DEFAULT 0", "ReloadQuantity INT NOT NULL DEFAULT 0"),
            new Table("MasterMaintenance", cToolIdentity, "MasterToolID INT NOT NULL", "MaintenanceTypeID INT NOT NULL", "OverdueDays INT NULL",
                "OverdueMaintCycles INT NULL", "OverdueUses INT NULL", "OverdueIssues INT NULL", "WarningDays INT NULL",
                "WarningMaintCycles INT NULL", "WarningUses INT NULL", "WarningIssues INT NULL"),
            new Table("DefaultTools", cToolIdentity, "PartNumber NVARCHAR(100) NULL", "Description " + cToolText, "MasterIdDefault INT NOT NULL",
                "IssueBehavior INT NOT NULL DEFAULT 0"),
            new Table("Tools", cToolIdentity, "MasterToolID INT NOT NULL", "DefaultToolID INT NOT NULL DEFAULT 0", "HomeLocationID INT NOT NULL",
                "DeviceLocationID INT NOT NULL", "PocketID INT NULL", "ParentToolID INT NULL", "CustomerID NVARCHAR(100) NULL",
                "SerialNumber NVARCHAR(100) NULL", "Quantity DECIMAL(18,4) NOT NULL DEFAULT 0", "ColorTag INT NULL", "User01 " + cToolText,
                "User02 " + cToolText, "Deactivated BIT NOT NULL DEFAULT 0"),
            new Table("Tags", cToolIdentity, "Tag NVARCHAR(100) NOT NULL", "ToolID INT NULL", "MasterToolID INT NULL"),
            new Table("LegacyTools", "ToolID INT NOT NULL", "LegacyID INT NOT NULL", "SerialNumber NVARCHAR(100) NULL"),
            new Table("ToolsParentChild", "ParentID INT NOT NULL", "ChildID INT NOT NULL", "LocationGenericsID INT NULL"),
            new Table("IssuedTools", "ToolID INT PRIMARY KEY", "LoggingToolID INT NOT NULL", "EmployeeID INT NULL", "LocationID INT NULL",
                "GenericID INT NULL", "WorkOrder NVARCHAR(100) NULL", "IssuedTime DATETIME NOT NULL", "Quantity DECIMAL(18,4) NOT NULL DEFAULT 0",
                "IssueBehavior INT NOT NULL DEFAULT 0", "InTransit BIT NOT NULL DEFAULT 0"),
            new Table("ToolStatus", "ToolID INT NOT NULL", "StatusID INT NOT NULL", "EmployeeID INT NULL", "DateApplied DATETIME NOT NULL"),
            new Table("ToolMaintenance", "ToolID INT NOT NULL", "MasterMaintenanceID INT NOT NULL", "DueDate DATETIME NULL",
                "DateLastMaintenance DATETIME NULL", "Cycles BIGINT NOT NULL DEFAULT 0", "Uses BIGINT NOT NULL DEFAULT 0", "Issues BIGINT NOT NULL DEFAULT 0"),
            new Table("ToolQuantityMonitors", "LocationID INT NOT NULL", "MasterToolID INT NOT NULL", "MinQuantity DECIMAL(18,4) NULL"),
            new Table("PersonalTools", cToolIdentity, "OwnerId INT NOT NULL", "Description " + cToolText),
            new Table("PersonalToolStatus", "PersonalToolID INT NOT NULL", "StatusID INT NOT NULL"),
            new Table("TrackingBags", cToolIdentity, "Tag NVARCHAR(100) NOT NULL"),
            new Table("ToolsInProcess", cToolIdentity, "ToolID INT NULL", "PersonalToolID INT NULL", "OriginatorID INT NOT NULL", "RespEmpId INT NOT NULL",
                "LocationId INT NOT NULL", "DestEmpId INT NULL", "DestLocationId INT NULL", "StartTime DATETIME NOT NULL", "TrackingID INT NULL",
                "Compartment INT NULL"),
            new Table("ToolProcessHistory", cToolIdentity, "ToolID INT NULL", "PersonalToolID INT NULL", "Status INT NOT NULL", "EmployeeId INT NOT NULL",
                "LocationId INT NOT NULL", "Time DATETIME NOT NULL"),
        };

        /// <summary>
        /// Built once when the class initializes. DefaultTableInitialization runs these statements
        /// after the people and location defaults, so any of them that refers to the root location
        /// or the default employees finds those rows already written.
        /// </summary>
        private static readonly string[] ToolDefaults = StatusTypeDefaults.DefaultRowStatements();
    }
}
