/*
 * Declares the location-area tables and the statements that seed the location tree. The tree is
 * stored as a closure table, so a location's whole subtree is every Descendant listed under it as
 * Ancestor, and no recursive query is needed. The seed statements run on each start and write only
 * what is missing. On an empty Locations table the IDENTITY(1,1) column gives the new row ID 1,
 * and the closure row and the Configs row then name location 1 literally. That Configs row sets an
 * ArchiveImageQuality of 75 and an InactivityTimeoutSeconds of 300. The closure guard looks for
 * any row with Descendant 1, not for the exact self-row.
 */
namespace ToolControlDatabase
{
    public partial class TableCreation
    {
        /// <summary>
        /// Worked closure example: root 1 with child 5 and grandchild 9 needs rows (1,1,0),
        /// (5,5,0), (9,9,0), (1,5,1), (5,9,1) and (1,9,2). Adding or moving a location therefore
        /// has to add or remove every pair it takes part in. Devices are keyed by their text
        /// SerialNumber rather than an identity. The tables with no key, such as the closure and
        /// the link tables, get no protection from the schema against duplicate rows.
        /// </summary>
        private static readonly Table[] LocationTables =
        {
            new Table("Locations", "ID INT IDENTITY(1,1) PRIMARY KEY", "LocationType INT NOT NULL", "Name NVARCHAR(100) NULL",
                "CustomerID NVARCHAR(100) NULL", "Tag NVARCHAR(100) NULL", "Notes NVARCHAR(MAX) NULL", "Deactivated BIT NOT NULL",
                "TemplateID INT NULL"),
            // One row per ancestor/descendant pair (a location is its own ancestor at depth 0).
            new Table("LocationsClosure", "Ancestor INT NOT NULL", "Descendant INT NOT NULL", "Depth INT NOT NULL"),
            new Table("LocationsContacts", "LocationID INT NOT NULL", "EmployeeID INT NOT NULL"),
            new Table("LocationsFavorites", "LocationID INT NOT NULL", "FavoriteID INT NOT NULL"),
            new Table("LocationsGeneric", "ID INT IDENTITY(1,1) PRIMARY KEY", "Name NVARCHAR(100) NULL", "Types INT NOT NULL",
                "Deactivated BIT NOT NULL"),
            new Table("LocationTemplates", "ID INT IDENTITY(1,1) PRIMARY KEY", "Name NVARCHAR(100) NULL"),
            new Table("LocationTemplateItems", "TemplateID INT NOT NULL", "GenericID INT NOT NULL", "WorkOrderEnabled BIT NOT NULL"),
            new Table("Configs", "ID INT IDENTITY(1,1) PRIMARY KEY", "LocationID INT NOT NULL", "ArchiveImageOpenSaved BIT NOT NULL",
                "ArchiveImageCloseSaved BIT NOT NULL", "ArchiveImageQuality INT NOT NULL", "DualAuditForce BIT NOT NULL",
                "ReturnOthersToolPrompt BIT NOT NULL", "InactivityTimeoutSeconds INT NOT NULL", "CompleteDrawerOpenForce BIT NOT NULL",
                "Language INT NOT NULL", "WorkOrderEntryEnabled BIT NOT NULL", "VerifyRequires2ndBadge BIT NOT NULL",
                "AudioAlertLevel INT NOT NULL"),
            new Table("Pallets", "ID INT IDENTITY(1,1) PRIMARY KEY", "LocationID INT NOT NULL", "Name NVARCHAR(100) NULL"),
            new Table("Devices", "SerialNumber NVARCHAR(50) NOT NULL PRIMARY KEY", "InventoryLocationID INT NOT NULL", "ToolID INT NULL",
                "SoftwareVersion NVARCHAR(50) NULL", "LastConnect DATETIME NULL", "DetectionTolerance INT NULL"),
            new Table("Pockets", "ID INT IDENTITY(1,1) PRIMARY KEY", "DeviceLocationID INT NOT NULL", "Drawer INT NOT NULL", "ROIID INT NOT NULL"),
            new Table("Rois", "ID INT IDENTITY(1,1) PRIMARY KEY", "X INT NOT NULL", "Y INT NOT NULL", "Width INT NOT NULL", "Height INT NOT NULL"),
            new Table("Sessions", "ID INT IDENTITY(1,1) PRIMARY KEY", "DeviceLocationID INT NOT NULL", "SessionID INT NOT NULL",
                "SerialNumber NVARCHAR(50) NULL"),
            new Table("Batteries", "DeviceLocationID INT NOT NULL", "BatteryNumber INT NOT NULL", "ChargePercent INT NOT NULL",
                "TimeReported DATETIME NOT NULL"),
        };

        /// <summary>
        /// The root location (EventLog.ROOT_LOCATION_ID = 1, the first row of an empty table) with
        /// its closure row, and the device configuration every location inherits until one of its
        /// ancestors has its own.
        /// </summary>
        private static readonly string[] LocationDefaults =
        {
            "IF NOT EXISTS (SELECT 1 FROM Locations) INSERT INTO Locations (LocationType, Name, Deactivated) VALUES (1, N'Organization', 0)",
            "IF NOT EXISTS (SELECT 1 FROM LocationsClosure WHERE Descendant = 1) INSERT INTO LocationsClosure (Ancestor, Descendant, Depth) VALUES (1, 1, 0)",
            "IF NOT EXISTS (SELECT 1 FROM Configs WHERE LocationID = 1) INSERT INTO Configs (LocationID, ArchiveImageOpenSaved, " +
            "ArchiveImageCloseSaved, ArchiveImageQuality, DualAuditForce, ReturnOthersToolPrompt, InactivityTimeoutSeconds, " +
            "CompleteDrawerOpenForce, Language, WorkOrderEntryEnabled, VerifyRequires2ndBadge, AudioAlertLevel) " +
            "VALUES (1, 0, 1, 75, 0, 1, 300, 0, 0, 0, 0, 2)",
        };
    }
}
