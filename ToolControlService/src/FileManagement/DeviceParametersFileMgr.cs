/*
 * Stores a device's whole parameter list as a single JSON file per serial number, so the managed
 * item type T is the list itself.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.FileManagement
{
    public class DeviceParametersFileMgr : AbstractFileMgr<List<WcfParameter>>
    {
        public DeviceParametersFileMgr(DbConnection dbConnection) : base(dbConnection)
        {
        }

        protected override ConditionLocations ConditionLocation_GetAllForDevice => ConditionLocations.kDeviceParametersFileMgrGetForDevice;

        public new List<WcfParameter> GetAllForDevice(int deviceLocationId)
        {
            // The base load yields at most one list because GetListOfFiles returns one request;
            // FirstOrDefault unwraps it, and a missing file gives an empty list instead of null.
            // This hides the base method rather than overriding it, so a caller holding an
            // AbstractFileMgr reference gets the outer list of zero or one lists.
            return base.GetAllForDevice(deviceLocationId).FirstOrDefault() ?? new List<WcfParameter>();
        }

        protected override List<WcfFileTransferRequest> GetListOfFiles(int deviceLocationId, string deviceSerialNumber)
        {
            // The id -1 is passed only to satisfy the signature, since the id overload ignores it.
            return new List<WcfFileTransferRequest> {GetFileTransferRequest(-1, deviceSerialNumber)};
        }

        protected override WcfFileTransferRequest GetFileTransferRequest(List<WcfParameter> item, string deviceSerialNumber)
        {
            // Saving any list goes to the same file the loader reads.
            return GetFileTransferRequest(-1, deviceSerialNumber);
        }

        /// <summary>
        /// Always kDeviceParameters with no TypeIndex; every id maps to the same file.
        /// </summary>
        protected override WcfFileTransferRequest GetFileTransferRequest(int id, string deviceSerialNumber)
        {
            return new WcfFileTransferRequest {Type = FileTypes.kDeviceParameters, SerialNumber = deviceSerialNumber};
        }
    }
}
