using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A device joined to the service. Its inventory location holds its tools; ToolId is the tool
    /// record of the device itself.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfDevice
    {
        [DataMember] public string SerialNumber { get; set; }
        [DataMember] public int InventoryLocationId { get; set; }
        [DataMember] public int? ToolId { get; set; }
        [DataMember] public string SoftwareVersion { get; set; }
        [DataMember] public DateTime? LastConnect { get; set; }
        [DataMember] public int? DetectionTolerance { get; set; }
    }

    /// <summary>
    /// A device with its own tool, master tool and default tool, and the location it sits under.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfDeviceUpdate
    {
        [DataMember] public WcfDevice Device { get; set; }
        [DataMember] public WcfTool Tool { get; set; }
        [DataMember] public WcfMasterTool MasterTool { get; set; }
        [DataMember] public WcfDefaultTool DefaultTool { get; set; }
        [DataMember] public int? ParentLocationId { get; set; }
    }

    /// <summary>
    /// A region of interest: the rectangle of a pocket in a drawer image.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfRoi
    {
        [DataMember] public int ID { get; set; }
        [DataMember] public int X { get; set; }
        [DataMember] public int Y { get; set; }
        [DataMember] public int Width { get; set; }
        [DataMember] public int Height { get; set; }

        public string LogInfo() => $"Roi {ID} ({X},{Y}) {Width}x{Height}";
    }

    [Serializable]
    [DataContract]
    public class WcfPocket
    {
        [DataMember] public int ID { get; set; }
        [DataMember] public int DeviceLocationID { get; set; }
        [DataMember] public int Drawer { get; set; }
        [DataMember] public int ROIID { get; set; }
    }

    [Serializable]
    [DataContract]
    public class WcfPocketSyncData
    {
        [DataMember] public WcfPocket Pocket { get; set; }
        [DataMember] public WcfRoi Roi { get; set; }
    }

    /// <summary>
    /// The optical signature a device learned for the tool in a pocket.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfPocketSignature
    {
        [DataMember] public int PocketID { get; set; }
        [DataMember] public byte[] Signature { get; set; }
    }

    /// <summary>
    /// A device's own settings for one drawer, kept by the service as a backup.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfDrawerData
    {
        [DataMember] public int DrawerNumber { get; set; }
        [DataMember] public byte[] Data { get; set; }

        public string LogInfo() => $"Drawer {DrawerNumber} data {Data?.Length ?? 0} bytes";
    }

    /// <summary>
    /// The pockets of one drawer of a device. A null DrawerData deletes the drawer's backup.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfDeviceDrawerSyncInfo
    {
        [DataMember] public int DeviceLocationID { get; set; }
        [DataMember] public int Drawer { get; set; }
        [DataMember] public WcfDrawerData DrawerData { get; set; }
        [DataMember] public List<WcfPocketSyncData> PocketInfo { get; set; }

        public string LogInfo() =>
            $"Device {DeviceLocationID} drawer {Drawer}: {PocketInfo?.Count ?? 0} pockets " +
            $"[{string.Join(",", PocketInfo?.Select(p => p.Pocket?.ID) ?? Enumerable.Empty<int?>())}]" +
            (DrawerData == null ? "" : $", {DrawerData.LogInfo()}");
    }

    /// <summary>
    /// The result of matching a device's part to the service's default and master tools.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfDevicePartNumberSyncInfo
    {
        [DataMember] public WcfNewToolMasterInfo DeviceDefaultTool { get; set; }
        [DataMember] public WcfDefaultTool ServiceDefaultTool { get; set; }
        [DataMember] public WcfMasterToolUpdate MasterToolUpdate { get; set; }

        public string LogInfo() =>
            $"Part {DeviceDefaultTool?.PartNumber} ({DeviceDefaultTool?.IssueBehavior}) -> default tool {ServiceDefaultTool?.Id}, master tool {ServiceDefaultTool?.MasterIdDefault}";
    }

    /// <summary>
    /// Sub-locations a device made, under the device location LocationId.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfDeviceSubLocationSyncInfo
    {
        [DataMember] public int LocationId { get; set; }
        [DataMember] public List<WcfDeviceSubLocation> SubLocations { get; set; }
    }

    /// <summary>
    /// One sub-location, with the device's own ids for it and its parent. The service sets the
    /// conflict flags when its tag or customer id is already used.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfDeviceSubLocation
    {
        [DataMember] public int LocalLocationId { get; set; }
        [DataMember] public int? LocalParentId { get; set; }
        [DataMember] public WcfLocationUpdate LocationUpdate { get; set; }
        [DataMember] public bool TagConflict { get; set; }
        [DataMember] public bool CustomerIdConflict { get; set; }
    }

    [Serializable]
    [DataContract]
    public class WcfBasicConnectionInfo
    {
        public WcfBasicConnectionInfo(string softwareVersion, int streamingPort)
        {
            SoftwareVersion = softwareVersion;
            StreamingPort = streamingPort;
        }

        [DataMember] public string SoftwareVersion { get; set; }
        [DataMember] public int StreamingPort { get; set; }
    }

    /// <summary>
    /// The database an admin client uses directly when the service does not make its database
    /// calls for it.
    /// </summary>
    [DataContract]
    public class WcfDbConnectionInfo
    {
        public WcfDbConnectionInfo(bool useServiceForDbCalls, string databaseServer, string databaseName, string adminUser, string adminPassword)
        {
            UseServiceForDbCalls = useServiceForDbCalls;
            DatabaseServer = databaseServer;
            DatabaseName = databaseName;
            AdminUser = adminUser;
            AdminPassword = adminPassword;
        }

        [DataMember] public bool UseServiceForDbCalls { get; set; }
        [DataMember] public string DatabaseServer { get; set; }
        [DataMember] public string DatabaseName { get; set; }
        [DataMember] public string AdminUser { get; set; }
        [DataMember] public string AdminPassword { get; set; }
    }

    [DataContract]
    public class WcfServiceInfo
    {
        public WcfServiceInfo(string serviceName, string hostName, int servicePort, int streamingPort, string fileServerPath, bool disableAttachments)
        {
            ServiceName = serviceName;
            HostName = hostName;
            ServicePort = servicePort;
            StreamingPort = streamingPort;
            FileServerPath = fileServerPath;
            DisableAttachments = disableAttachments;
        }

        [DataMember] public string ServiceName { get; set; }
        [DataMember] public string HostName { get; set; }
        [DataMember] public int ServicePort { get; set; }
        [DataMember] public int StreamingPort { get; set; }
        [DataMember] public string FileServerPath { get; set; }
        [DataMember] public bool DisableAttachments { get; set; }
    }

    [DataContract]
    public class WcfAdminConnectionInfo
    {
        public WcfAdminConnectionInfo(WcfBasicConnectionInfo basicInfo, WcfDbConnectionInfo dbConnectionInfo, WcfServiceInfo serviceInfo)
        {
            BasicInfo = basicInfo;
            DbConnectionInfo = dbConnectionInfo;
            ServiceInfo = serviceInfo;
        }

        [DataMember] public WcfBasicConnectionInfo BasicInfo { get; set; }
        [DataMember] public WcfDbConnectionInfo DbConnectionInfo { get; set; }
        [DataMember] public WcfServiceInfo ServiceInfo { get; set; }
    }

    /// <summary>
    /// What a device learns when it joins the service: where it was placed, by whom, its own tool
    /// and serial number, and whether a backup of it exists.
    /// </summary>
    [DataContract]
    public class WcfDeviceJoinServiceInfo
    {
        [DataMember] public int JoiningEmployeeId { get; set; }
        [DataMember] public int JoiningLocationId { get; set; }
        [DataMember] public int JoiningToolId { get; set; }
        [DataMember] public string JoiningSerialNumber { get; set; }
        [DataMember] public bool BackupIsAvailable { get; set; }
        [DataMember] public WcfBasicConnectionInfo ConnectionInfo { get; set; }

        public string LogInfo() =>
            $"serial={JoiningSerialNumber} location={JoiningLocationId} tool={JoiningToolId} employee={JoiningEmployeeId} backup={BackupIsAvailable} version={ConnectionInfo?.SoftwareVersion}";
    }

    /// <summary>
    /// SynchronizeTime asks the device to set its clock to ServiceTime.
    /// </summary>
    [DataContract]
    public class WcfHeartBeatData
    {
        [DataMember] public DateTime ServiceTime { get; set; }
        [DataMember] public string SoftwareVersion { get; set; }
        [DataMember] public bool SynchronizeTime { get; set; }
    }

    /// <summary>
    /// A session of an employee at a device, and the session files the service holds for it.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfSession
    {
        [DataMember] public int SessionID { get; set; }
        [DataMember] public string SerialNumber { get; set; }
        [DataMember] public FileTypes[] FilesAvailable { get; set; }
    }

    /// <summary>
    /// The charge a device reported for one of its batteries.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfBattery
    {
        [DataMember] public int BatteryNumber { get; set; }
        [DataMember] public int ChargePercent { get; set; }
        [DataMember] public DateTime TimeReported { get; set; }
    }

    /// <summary>
    /// A named setting.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfParameter
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public string Value { get; set; }

        public string LogInfo() => $"{Name}={Value}";
    }

    /// <summary>
    /// The settings applied to a device location.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfConfig
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public int LocationId { get; set; }
        [DataMember] public List<WcfParameter> Parameters { get; set; }
    }

    [DataContract]
    public class WcfKioskInfo
    {
        [DataMember] public WcfLocation DeviceLocation { get; set; }
        [DataMember] public WcfEmployee ContactEmployee { get; set; }
        [DataMember] public WcfConfig DeviceConfig { get; set; }
        [DataMember] public WcfServiceParameters ServiceParameters { get; set; }
        [DataMember] public WcfStatusType[] StatusTypes { get; set; }
        [DataMember] public string UserDefinedFieldTitle01 { get; set; }
        [DataMember] public string UserDefinedFieldTitle02 { get; set; }
        [DataMember] public int IssuedToolsPastDueTimeMinutes { get; set; }
    }

    /// <summary>
    /// The employee logged in at a drop-off device, with the permissions (indexed by Permissions
    /// value) combined over the device location.
    /// </summary>
    [DataContract]
    public class WcfDropOffDeviceLogInInfo
    {
        [DataMember] public WcfEmployee Employee { get; set; }
        [DataMember] public bool[] Permissions { get; set; }
        [DataMember] public WcfConfig Configuration { get; set; }
    }
}
