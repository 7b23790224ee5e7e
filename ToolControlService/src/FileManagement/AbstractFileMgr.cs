/*
 * Reads and writes per-device JSON files for one item type T, and subclasses decide which files a
 * device has and which file each item or id maps to. GetAllForDevice looks up the device's serial
 * number, asks the subclass for a list of file transfer requests, resolves each request to a path
 * with FileTypesLocator and deserializes each file's text into a T. UpdateForDevice serializes an
 * item into the file its request points at, and DeleteForDevice removes the file for an id. Load,
 * save and delete reach the same file only when the subclass maps an item, its id and the listed
 * request to the same type, serial number and index.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using Common;
using Newtonsoft.Json;
using ToolControlDatabase.Getters;
using ToolControlOperations.FileTransfer;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.FileManagement
{
    public abstract class AbstractFileMgr<T>
    {
        protected DbConnection mDbConnection;

        protected AbstractFileMgr(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        protected abstract List<WcfFileTransferRequest> GetListOfFiles(int deviceLocationId, string deviceSerialNumber);
        protected abstract ConditionLocations ConditionLocation_GetAllForDevice { get; }

        public virtual List<T> GetAllForDevice(int deviceLocationId)
        {
            var ret = new List<T>();
            var deviceService = new WcfDeviceGetter(mDbConnection);
            // The serial number comes from the device record for this location id and goes into
            // every request the subclass builds, so it decides the folder the files are read from.
            var listOfFiles = GetListOfFiles(deviceLocationId, deviceService.GetByInventoryLocationId(deviceLocationId).SerialNumber);
            foreach (var file in listOfFiles)
            {
                try
                {
                    var paths = new FileTypesLocator(file);
                    var fileContents = File.ReadAllText(paths.FullPath);
                    ret.Add(JsonConvert.DeserializeObject<T>(fileContents));
                }
                catch (DirectoryNotFoundException e)
                {
                    Log.Write(e);
                    // A missing directory ends the loop at once: the items read so far are
                    // returned and the remaining files are not tried.
                    break;
                }
                catch (FileNotFoundException e)
                {
                    // A single missing file is logged and skipped, so a device with no saved files
                    // yields an empty list rather than an error.
                    Log.Write(Log.Type.kVerbose, $"{file.LogInfo()}: {e}");
                }
                catch (Exception e)
                {
                    Log.Write(Log.Type.kVerbose, $"{file.LogInfo()}: {e}");
                    // Any other failure, such as text that is not valid JSON for T, aborts the
                    // whole load with the subclass's condition location.
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.kMissingOrInvalidDeviceFile, ConditionLocation_GetAllForDevice));
                }
            }

            return ret;
        }

        public void UpdateForDevice(List<T> items, string deviceSerialNumber)
        {
            items.ForEach(item => UpdateForDevice(item, deviceSerialNumber));
        }

        protected abstract WcfFileTransferRequest GetFileTransferRequest(T item, string deviceSerialNumber);

        public void UpdateForDevice(T item, string deviceSerialNumber)
        {
            var fileInfo = GetFileTransferRequest(item, deviceSerialNumber);
            var paths = new FileTypesLocator(fileInfo);
            Log.Write($"Saving item to {paths.FullPath}: {fileInfo.LogInfo()}");
            // The directory has to exist before WriteAllText, which replaces any file already at
            // that path.
            paths.CreateDirectoryIfDoesNotExist();
            File.WriteAllText(paths.FullPath, JsonConvert.SerializeObject(item, Formatting.None));
        }

        protected abstract WcfFileTransferRequest GetFileTransferRequest(int id, string deviceSerialNumber);

        public void DeleteForDevice(int id, string deviceSerialNumber)
        {
            var req = GetFileTransferRequest(id, deviceSerialNumber);
            var paths = new FileTypesLocator(req);
            Log.Write($"Deleting item at {paths.FullPath}: {req.LogInfo()}");
            try
            {
                // File.Delete does nothing for a file that is absent but throws
                // DirectoryNotFoundException when the folder is missing, and that case is only
                // logged here.
                File.Delete(paths.FullPath);
            }
            catch (DirectoryNotFoundException)
            {
                Log.Write($"Directory not found: {paths.FullPath}");
            }
        }
    }
}
