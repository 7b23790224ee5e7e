/*
 * Keeps one JSON file of drawer data per drawer number for a device.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Wcf;
using ToolControlSystem.Enums;

namespace ToolControlService.FileManagement
{
    public class DrawerDataFileMgr : AbstractFileMgr<WcfDrawerData>
    {
        public DrawerDataFileMgr(DbConnection dbConnection) : base(dbConnection)
        {
        }

        protected override ConditionLocations ConditionLocation_GetAllForDevice => ConditionLocations.kDrawerDataFileMgrGetForDevice;

        protected override List<WcfFileTransferRequest> GetListOfFiles(int deviceLocationId, string deviceSerialNumber)
        {
            // Enumerable.Range(1, 14) gives drawer numbers 1 through 14, one request each; drawers
            // without a file are skipped by the base loader.
            return Enumerable.Range(1, 14).Select(d => new WcfFileTransferRequest {Type = FileTypes.kDrawerData, SerialNumber = deviceSerialNumber, TypeIndex = d}).ToList();
        }

        protected override WcfFileTransferRequest GetFileTransferRequest(WcfDrawerData item, string deviceSerialNumber)
        {
            // Keyed by DrawerNumber, so a saved drawer lands on the file the loader reads for that
            // index and the delete overload removes for that number.
            return GetFileTransferRequest(item.DrawerNumber, deviceSerialNumber);
        }

        protected override WcfFileTransferRequest GetFileTransferRequest(int drawerNum, string deviceSerialNumber)
        {
            return new WcfFileTransferRequest {Type = FileTypes.kDrawerData, SerialNumber = deviceSerialNumber, TypeIndex = drawerNum};
        }
    }
}
