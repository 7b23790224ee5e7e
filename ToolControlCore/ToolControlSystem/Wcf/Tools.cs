using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A tool instance.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfTool
    {
        /// <summary>
        /// Tool id that stands for no particular tool (for example a status reset for every tool).
        /// </summary>
        public const int UnassignedId = -1;

        public WcfTool(int id)
        {
            ID = id;
        }

        public WcfTool(WcfTool other)
        {
            ID = other.ID;
            MasterToolID = other.MasterToolID;
            DefaultToolID = other.DefaultToolID;
            HomeLocationID = other.HomeLocationID;
            DeviceLocationID = other.DeviceLocationID;
            PocketID = other.PocketID;
            ParentToolID = other.ParentToolID;
            CustomerID = other.CustomerID;
            SerialNumber = other.SerialNumber;
            Tag = other.Tag;
            Quantity = other.Quantity;
            ColorTag = other.ColorTag;
            User01 = other.User01;
            User02 = other.User02;
            Deactivated = other.Deactivated;
        }

        [DataMember] public int ID { get; set; }
        [DataMember] public int MasterToolID { get; set; }
        [DataMember] public int DefaultToolID { get; set; }
        [DataMember] public int HomeLocationID { get; set; }
        [DataMember] public int DeviceLocationID { get; set; }
        [DataMember] public int? PocketID { get; set; }
        /// <summary>
        /// The kit this tool is part of, if any.
        /// </summary>
        [DataMember] public int? ParentToolID { get; set; }
        [DataMember] public string CustomerID { get; set; }
        [DataMember] public string SerialNumber { get; set; }
        [DataMember] public string Tag { get; set; }
        [DataMember] public decimal Quantity { get; set; }
        /// <summary>
        /// Colour identifier used by the optical toolbox.
        /// </summary>
        [DataMember] public int? ColorTag { get; set; }
        [DataMember] public string User01 { get; set; }
        [DataMember] public string User02 { get; set; }
        [DataMember] public bool Deactivated { get; set; }
    }

    /// <summary>
    /// A tool with the parts of its state that change with it. IssuedTool is applied only when
    /// UpdateIssuedTool is set (a null IssuedTool then returns the tool); null arrays are left
    /// unchanged.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfToolUpdate
    {
        [DataMember] public int ToolID { get; set; }
        [DataMember] public WcfTool Tool { get; set; }
        [DataMember] public bool UpdateIssuedTool { get; set; }
        [DataMember] public WcfIssuedTool IssuedTool { get; set; }
        [DataMember] public WcfToolStatus[] ToolStatuses { get; set; }
        [DataMember] public WcfToolMaintenance[] ToolMaintenances { get; set; }
        [DataMember] public WcfToolsParentChild[] KitTools { get; set; }

        public string LogInfo()
        {
            var text = $"Tool {ToolID}";
            if (Tool != null)
                text += $" master={Tool.MasterToolID} home={Tool.HomeLocationID} device={Tool.DeviceLocationID} deactivated={Tool.Deactivated}";
            if (UpdateIssuedTool)
                text += IssuedTool == null ? " returned" : $" issued to employee={IssuedTool.EmployeeId} location={IssuedTool.LocationId} qty={IssuedTool.Quantity}";
            if (ToolStatuses != null)
                text += $" statuses=[{string.Join(",", ToolStatuses.Select(s => s.StatusID))}]";
            return text;
        }
    }

    [Serializable]
    [DataContract]
    public class WcfToolStatus
    {
        [DataMember] public int ToolID { get; set; }
        [DataMember] public int StatusID { get; set; }
        [DataMember] public int EmployeeID { get; set; }
        [DataMember] public DateTime DateApplied { get; set; }
    }

    /// <summary>
    /// A request to set, or with Clearing to remove, one status of a tool.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfToolStatusUpdate
    {
        public WcfToolStatusUpdate(WcfToolStatus toolStatus, int employeeId, StatusLogReasons reason, bool clearing)
        {
            ToolStatus = toolStatus;
            EmployeeId = employeeId;
            Reason = reason;
            Clearing = clearing;
        }

        [DataMember] public WcfToolStatus ToolStatus { get; set; }
        [DataMember] public int EmployeeId { get; set; }
        [DataMember] public StatusLogReasons Reason { get; set; }
        [DataMember] public bool Clearing { get; set; }

        public string LogInfo() =>
            $"{(Clearing ? "Clear" : "Set")} status {ToolStatus?.StatusID} on tool {ToolStatus?.ToolID} by employee {EmployeeId} ({Reason})";
    }

    /// <summary>
    /// Where a tool is issued: to an employee or a location, optionally at a generic location with
    /// a work order. LoggingToolId is the tool the issue is logged under (the kit for kit parts).
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfIssuedTool
    {
        [DataMember] public int ToolId { get; set; }
        [DataMember] public int LoggingToolId { get; set; }
        [DataMember] public int? EmployeeId { get; set; }
        [DataMember] public int? LocationId { get; set; }
        [DataMember] public int? GenericId { get; set; }
        [DataMember] public string WorkOrder { get; set; }
        [DataMember] public DateTime IssuedTime { get; set; }
        [DataMember] public decimal Quantity { get; set; }
        [DataMember] public IssueBehavior IssueBehavior { get; set; }
        [DataMember] public bool InTransit { get; set; }
    }

    /// <summary>
    /// An issue change sent to a device, with the quantities issued and returned by it.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfIssuedToolUpdate
    {
        public WcfIssuedToolUpdate(WcfIssuedTool issuedTool, int employeeId, decimal quantityIssued = 0, decimal quantityReturned = 0)
        {
            IssuedTool = issuedTool;
            EmployeeId = employeeId;
            QuantityIssued = quantityIssued;
            QuantityReturned = quantityReturned;
        }

        [DataMember] public WcfIssuedTool IssuedTool { get; set; }
        [DataMember] public int EmployeeId { get; set; }
        [DataMember] public decimal QuantityIssued { get; set; }
        [DataMember] public decimal QuantityReturned { get; set; }
    }

    /// <summary>
    /// A change a device applies to one tool; parts left null are unchanged.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfToolChangeUpdate
    {
        public WcfToolChangeUpdate(int toolId, WcfTool toolChange, WcfIssuedToolUpdate issuedToolChange = null,
            WcfToolStatusUpdate[] toolStatusChanges = null, WcfToolMaintenance[] toolMaintenanceChanges = null,
            WcfNewToolMasterInfo newMasterInfo = null, WcfEventLog[] eventLogs = null,
            WcfToolsParentChild[] kitToolsAdded = null, WcfToolsParentChild[] kitToolsRemoved = null)
        {
            ToolID = toolId;
            ToolChange = toolChange;
            IssuedToolChange = issuedToolChange;
            ToolStatusChanges = toolStatusChanges;
            ToolMaintenanceChanges = toolMaintenanceChanges;
            NewMasterInfo = newMasterInfo;
            EventLogs = eventLogs;
            KitToolsAdded = kitToolsAdded;
            KitToolsRemoved = kitToolsRemoved;
        }

        [DataMember] public int ToolID { get; set; }
        [DataMember] public WcfTool ToolChange { get; set; }
        [DataMember] public WcfIssuedToolUpdate IssuedToolChange { get; set; }
        [DataMember] public WcfToolStatusUpdate[] ToolStatusChanges { get; set; }
        [DataMember] public WcfToolMaintenance[] ToolMaintenanceChanges { get; set; }
        [DataMember] public WcfNewToolMasterInfo NewMasterInfo { get; set; }
        [DataMember] public WcfEventLog[] EventLogs { get; set; }
        [DataMember] public WcfToolsParentChild[] KitToolsAdded { get; set; }
        [DataMember] public WcfToolsParentChild[] KitToolsRemoved { get; set; }
    }

    [Serializable]
    [DataContract]
    public class WcfMasterTool
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public string PartNumber { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public IssueBehavior IssueBehavior { get; set; }
        [DataMember] public int IssueUnit { get; set; }
        [DataMember] public int? IssueVerify { get; set; }
        [DataMember] public int? ReturnVerify { get; set; }
        [DataMember] public int DefaultTolerance { get; set; }
        [DataMember] public string Tag { get; set; }
        [DataMember] public DateTime? ImageUpdated { get; set; }
        [DataMember] public bool Deactivated { get; set; }
    }

    /// <summary>
    /// A master tool with its kit template and user-defined field values (keyed by field id).
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfMasterToolUpdate
    {
        /// <summary>
        /// An update that carries only the kit template of master tool masterToolId.
        /// </summary>
        public WcfMasterToolUpdate(int masterToolId)
        {
            MasterToolId = masterToolId;
        }

        /// <summary>
        /// An update of masterTool with an empty value for each of the given user-defined fields.
        /// </summary>
        public WcfMasterToolUpdate(WcfMasterTool masterTool, int[] userDefinedFieldIds)
        {
            MasterToolId = masterTool.Id;
            MasterTool = masterTool;
            UserDefinedFieldValues = userDefinedFieldIds.ToDictionary(id => id, id => (string)null);
        }

        [DataMember] public int MasterToolId { get; set; }
        [DataMember] public WcfMasterTool MasterTool { get; set; }
        [DataMember] public WcfMasterToolParentChild[] KitTemplate { get; set; }
        [DataMember] public Dictionary<int, string> UserDefinedFieldValues { get; set; }
    }

    /// <summary>
    /// One child master tool of a kit template, at a generic location of the kit.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfMasterToolParentChild
    {
        [DataMember] public int ParentId { get; set; }
        [DataMember] public int ChildId { get; set; }
        [DataMember] public int? LocationGenericsId { get; set; }
        [DataMember] public int MinQuantity { get; set; }
        [DataMember] public int ReloadQuantity { get; set; }
    }

    /// <summary>
    /// One tool placed in a kit tool, at a generic location of the kit.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfToolsParentChild
    {
        [DataMember] public int ParentId { get; set; }
        [DataMember] public int ChildId { get; set; }
        [DataMember] public int? LocationGenericsId { get; set; }
    }

    /// <summary>
    /// The master tool a part number and issue behaviour stand for by default.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfDefaultTool
    {
        public WcfDefaultTool(int id, string partNumber, string description, int masterIdDefault, IssueBehavior issueBehavior)
        {
            Id = id;
            PartNumber = partNumber;
            Description = description;
            MasterIdDefault = masterIdDefault;
            IssueBehavior = issueBehavior;
        }

        [DataMember] public int Id { get; set; }
        [DataMember] public string PartNumber { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public int MasterIdDefault { get; set; }
        [DataMember] public IssueBehavior IssueBehavior { get; set; }
    }

    /// <summary>
    /// A part a device found that the service may not know yet.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfNewToolMasterInfo
    {
        [DataMember] public string PartNumber { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public IssueBehavior IssueBehavior { get; set; }
        [DataMember] public int UnitsId { get; set; }
    }

    /// <summary>
    /// The state of one master maintenance schedule on one tool.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfToolMaintenance
    {
        [DataMember] public int ToolId { get; set; }
        [DataMember] public int MasterMaintenanceId { get; set; }
        [DataMember] public DateTime? DueDate { get; set; }
        [DataMember] public DateTime? DateLastMaintenance { get; set; }
        [DataMember] public uint Cycles { get; set; }
        [DataMember] public uint Uses { get; set; }
        [DataMember] public uint Issues { get; set; }
    }

    /// <summary>
    /// A maintenance schedule of a master tool, with the limits at which its tools become due
    /// (overdue) or are warned about.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfMasterMaintenance
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public int MasterToolId { get; set; }
        [DataMember] public int MaintenanceTypeId { get; set; }
        [DataMember] public int? OverdueDays { get; set; }
        [DataMember] public int? OverdueMaintCycles { get; set; }
        [DataMember] public int? OverdueUses { get; set; }
        [DataMember] public int? OverdueIssues { get; set; }
        [DataMember] public int? WarningDays { get; set; }
        [DataMember] public int? WarningMaintCycles { get; set; }
        [DataMember] public int? WarningUses { get; set; }
        [DataMember] public int? WarningIssues { get; set; }
    }

    /// <summary>
    /// The quantity of a master tool a location is watched for.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfToolQuantityMonitor
    {
        [DataMember] public int LocationID { get; set; }
        [DataMember] public int MasterToolID { get; set; }
        [DataMember] public decimal? MinQuantity { get; set; }
    }

    /// <summary>
    /// Moves responsibility for a tool to an employee or a location.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfToolResponsibilityUpdate
    {
        [DataMember] public int ToolId { get; set; }
        [DataMember] public int? EmployeeId { get; set; }
        [DataMember] public int? LocationId { get; set; }
    }
}
