/*
 * Keeps one JSON pocket signature file per pocket of a device, and the set of files to load comes
 * from the pockets recorded in the database for the device's location.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlOperations;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using ToolControlDatabase.Getters;

namespace ToolControlService.FileManagement
{
    public class PocketSignatureFileMgr : AbstractFileMgr<WcfPocketSignature>
    {
        readonly bool mIsServiceDb;

        public PocketSignatureFileMgr(DbConnection dbConnection, bool isServiceDb) : base(dbConnection)
        {
            mIsServiceDb = isServiceDb;
        }
        protected override ConditionLocations ConditionLocation_GetAllForDevice => ConditionLocations.kPocketSignatureFileMgrGetForDevice;

        protected override List<WcfFileTransferRequest> GetListOfFiles(int deviceLocationId, string deviceSerialNumber)
        {
            var pocketGetter = new WcfPocketGetter(mDbConnection);
            // One request per pocket at this device location, indexed by pocket ID; pockets with
            // no file are skipped by the base loader.
            return pocketGetter.FilterByDeviceLocation(deviceLocationId).Select(p => GetFileTransferRequest(p.ID, deviceSerialNumber)).ToList();
        }

        protected override WcfFileTransferRequest GetFileTransferRequest(WcfPocketSignature item, string deviceSerialNumber)
        {
            // Uses PocketID so a saved signature lines up with the file the loader reads and the
            // delete overload removes for that pocket.
            return GetFileTransferRequest(item.PocketID, deviceSerialNumber);
        }

        protected override WcfFileTransferRequest GetFileTransferRequest(int pocketId, string deviceSerialNumber)
        {
            return new WcfFileTransferRequest {Type = FileTypes.kPocketSignature, SerialNumber = deviceSerialNumber, TypeIndex = pocketId};
        }
    }
}
