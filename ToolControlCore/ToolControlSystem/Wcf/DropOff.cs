using System;
using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A tool an employee owns privately, tracked only while it goes through drop-off.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfPersonalTool
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public int OwnerId { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public ToolStatuses[] Statuses { get; set; }
    }

    /// <summary>
    /// A tool (ToolID) or personal tool (PersonalToolID) on its way through drop-off: who started
    /// it, who holds it now and where, where it goes, and its bag and compartment.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfToolInProcess
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public int? ToolID { get; set; }
        [DataMember] public int? PersonalToolID { get; set; }
        [DataMember] public int OriginatorID { get; set; }
        [DataMember] public int RespEmpId { get; set; }
        [DataMember] public int LocationId { get; set; }
        [DataMember] public int? DestEmpId { get; set; }
        [DataMember] public int? DestLocationId { get; set; }
        [DataMember] public DateTime StartTime { get; set; }
        [DataMember] public int? TrackingID { get; set; }
        [DataMember] public int? Compartment { get; set; }
    }

    /// <summary>
    /// A bag, identified by its tag, that carries tools between drop-off points.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfTrackingBag
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public string Tag { get; set; }
    }

    /// <summary>
    /// A tool as lists show it: the tool, its part, the kind of device that holds it and where it
    /// is issued.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfToolDisplay
    {
        [DataMember] public WcfTool Tool { get; set; }
        [DataMember] public string PartNumber { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public LocationTypes DeviceLocationType { get; set; }
        [DataMember] public WcfIssuedTool IssuedTool { get; set; }
    }

    /// <summary>
    /// One step a tool or personal tool went through in drop-off.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfToolProcessHistory
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public int? ToolID { get; set; }
        [DataMember] public int? PersonalToolID { get; set; }
        [DataMember] public ToolStatuses Status { get; set; }
        [DataMember] public int EmployeeId { get; set; }
        [DataMember] public int LocationId { get; set; }
        [DataMember] public DateTime Time { get; set; }
    }
}
