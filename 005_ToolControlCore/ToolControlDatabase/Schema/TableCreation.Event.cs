namespace ToolControlDatabase
{
    public partial class TableCreation
    {
        private static readonly Table[] EventTables =
        {
            new Table("EventLog", "ID BIGINT IDENTITY(1,1) PRIMARY KEY", "EventTime DATETIME NOT NULL", "ActionID INT NOT NULL", "DataType INT NOT NULL",
                "DataIDWas INT NULL", "DataIDIs INT NULL", "Data NVARCHAR(MAX) NULL", "EmployeeID INT NULL", "AffectedEmployeeID INT NULL", "GroupID INT NULL",
                "ToolID INT NULL", "DeviceID INT NULL", "Drawer INT NULL", "RoiID INT NULL", "LocationSourceID INT NULL", "LocationDestID INT NULL",
                "LocationGenericID INT NULL", "ParentSourceID INT NULL", "ParentDestID INT NULL", "ParentAffEmpID INT NULL", "ParentGroupID INT NULL",
                "Quantity DECIMAL(18,4) NULL", "WorkOrder NVARCHAR(100) NULL"),
            new Table("PendingUpdates", "ID INT IDENTITY(1,1) PRIMARY KEY", "UpdateType INT NOT NULL", "UpdateId INT NOT NULL", "LocationId INT NOT NULL",
                "ToolId INT NOT NULL", "SecondaryId INT NOT NULL", "TimeUpdated DATETIME NOT NULL"),
        };

        private static readonly string[] EventDefaults =
        {
        };
    }
}
