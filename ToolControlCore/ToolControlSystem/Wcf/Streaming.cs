using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf.DbStreaming;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Asks for the rows of one kind of data, optionally only those of DataKey (an item id or a
    /// device location id, by kind).
    /// </summary>
    [Serializable]
    [DataContract]
    [KnownType(typeof(WcfCustomizationStreamRequest))]
    [KnownType(typeof(WcfDbToolQuantityMonitorStreamRequest))]
    [KnownType(typeof(WcfToolDisplay_IssuedToolLockOut_StreamRequest))]
    [KnownType(typeof(WcfToolDisplay_DropOffCandidate_StreamRequest))]
    public class WcfDbStreamRequest
    {
        [DataMember] public DbStreamDataTypes DataType { get; set; }
        [DataMember] public int? DataKey { get; set; }
        /// <summary>
        /// The filter of an event log request.
        /// </summary>
        [DataMember] public WcfEventLogStreamFilter EventData { get; set; }
    }

    /// <summary>
    /// Customizations that are the default for an employee or a location, or one by id.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfCustomizationStreamRequest : WcfDbStreamRequest
    {
        public WcfCustomizationStreamRequest()
        {
            DataType = DbStreamDataTypes.Customizations;
        }

        [DataMember] public int? EmployeeId { get; set; }
        [DataMember] public int? LocationId { get; set; }
        [DataMember] public int? CustomizationId { get; set; }
    }

    /// <summary>
    /// The quantity monitors of a location, optionally of one master tool.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfDbToolQuantityMonitorStreamRequest : WcfDbStreamRequest
    {
        public WcfDbToolQuantityMonitorStreamRequest()
        {
            DataType = DbStreamDataTypes.ToolQuantityMonitors;
        }

        [DataMember] public int LocationId { get; set; }
        [DataMember] public int? MasterToolId { get; set; }
    }

    /// <summary>
    /// The toolbox tools issued to an employee, which lock the employee out while outstanding.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfToolDisplay_IssuedToolLockOut_StreamRequest : WcfDbStreamRequest
    {
        public WcfToolDisplay_IssuedToolLockOut_StreamRequest()
        {
            DataType = DbStreamDataTypes.ToolDisplay;
        }

        [DataMember] public int FilterByEmployeeId { get; set; }

        /// <summary>
        /// Keeps the tools that belong to a toolbox (a tool crib device).
        /// </summary>
        public static List<WcfToolDisplay> FilterByToolboxTools(IEnumerable<WcfToolDisplay> tools) =>
            tools.Where(t => t.DeviceLocationType == LocationTypes.ToolCrib).ToList();
    }

    /// <summary>
    /// The tools issued to FilterByEmployeeId that RequestingEmployeeId may drop off.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfToolDisplay_DropOffCandidate_StreamRequest : WcfDbStreamRequest
    {
        public WcfToolDisplay_DropOffCandidate_StreamRequest()
        {
            DataType = DbStreamDataTypes.ToolDisplay;
        }

        [DataMember] public int FilterByEmployeeId { get; set; }
        [DataMember] public int RequestingEmployeeId { get; set; }
    }
}

namespace ToolControlSystem.Wcf.DbStreaming
{
    /// <summary>
    /// Selects event log rows by time (both ends inclusive, either may be open) and location.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfEventLogStreamFilter
    {
        [DataMember] public DateTime? StartTime { get; set; }
        [DataMember] public DateTime? EndTime { get; set; }
        [DataMember] public int? LocationId { get; set; }
    }
}
