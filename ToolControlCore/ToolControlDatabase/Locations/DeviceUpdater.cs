/*
 * Saves a device through the AbstractDbUpdater steps. ReadStored pairs the stored device with its
 * parent in the location tree, ValidateUpdate checks only new devices, and Write branches on
 * whether a stored device was found. Creating a device writes its location, its tree entry, its
 * tool and then the device row, in that order, because each step needs an id made by an earlier
 * one. AddTool may also create a master tool and a default tool, and it leaves the tool it made on
 * the update.
 */
using System.Collections.Generic;
using System.Data.Common;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.UpdateManagers
{
    /// <summary>
    /// Saves a device, keyed by its serial number. A new device gets its inventory location (of the
    /// type its serial number names, under ParentLocationId, named locationName or else by its
    /// serial number) and its own tool: the given one, or one of the master and default tool of
    /// its type's part number (made when missing). A stored device keeps its location and tool
    /// where the update leaves them unset, moves under ParentLocationId when given, and saves the
    /// tool, master tool and default tool the update carries.
    /// </summary>
    public class DeviceUpdater : AbstractDbUpdater<WcfDeviceUpdate>
    {
        private readonly string mLocationName;
        private readonly IUserDefinedFieldCacheProvider mUdfCache;

        public DeviceUpdater(WcfDeviceUpdate update, string locationName, IUserDefinedFieldCacheProvider udfCache, bool checkDatabase) : base(update, checkDatabase)
        {
            mLocationName = locationName;
            mUdfCache = udfCache;
        }

        protected override EventLogDataTypes DataType => EventLogDataTypes.Location;

        /// <summary>
        /// Holds whatever the update sent until Write stores the new location id for a new device.
        /// </summary>
        protected override int Id => mUpdate.Device.InventoryLocationId;

        protected override WcfDeviceUpdate ReadStored(DbConnection dbConnection)
        {
            // Null both when the update has no device and when the serial number is not stored;
            // Write treats null as a new device.
            var device = mUpdate.Device == null ? null : new WcfDeviceGetter(dbConnection).GetByPrimaryKey(mUpdate.Device.SerialNumber);
            return device == null ? null : new WcfDeviceUpdate { Device = device, ParentLocationId = new LocationTreeDb(dbConnection).GetParentId(device.InventoryLocationId) };
        }

        /// <summary>
        /// Leaves out the time of the last connection, which every connection changes.
        /// </summary>
        protected override string Describe(WcfDeviceUpdate state)
        {
            var d = state.Device;
            return $"Device {d.SerialNumber} location {d.InventoryLocationId} parent {state.ParentLocationId} tool {d.ToolId} version {d.SoftwareVersion} tolerance {d.DetectionTolerance}";
        }

        protected override IEnumerable<ValidationError> ValidateUpdate(LogInfo logInfo)
        {
            var serialNumber = mUpdate.Device?.SerialNumber;
            // Only a new device is checked, and only with database checks on; a known serial
            // number or a missing device yields no error.
            if (mUpdate.Device == null || !mCheckDatabase || new WcfDeviceGetter(logInfo.DbConnection).GetByPrimaryKey(serialNumber) != null)
                yield break;
            LocationTypes type;
            try
            {
                // A serial number the validator rejects with ArgumentException yields no error
                // from this check.
                type = SerialNumberValidator.GetDeviceInfoFromSerialNumber(serialNumber).Type;
            }
            catch (System.ArgumentException)
            {
                yield break;
            }
            var parent = mUpdate.ParentLocationId.HasValue ? new WcfLocationGetter(logInfo.DbConnection).GetByPrimaryKey(mUpdate.ParentLocationId.Value) : null;
            // A missing or unknown parent fails the same way as a parent whose type may not hold
            // this device type.
            if (parent == null || !type.IsParentTypeValid(parent.LocationType))
                yield return new ValidationError(-1, ValidationErrorTypes.Conflict, FieldTypes.SerialNumber, serialNumber,
                    $"a new {type} needs a parent location that may hold it");
        }

        protected override void Write(LogInfo logInfo)
        {
            var connection = logInfo.DbConnection;
            var device = mUpdate.Device;
            if (Previous == null)
            {
                // Each id feeds a later step: the location id goes into the tree, the device and
                // its tool, and the tool id goes into the device row, so the Devices insert comes
                // last.
                var type = SerialNumberValidator.GetDeviceInfoFromSerialNumber(device.SerialNumber).Type;
                // An empty or null locationName falls back to the serial number.
                var location = new WcfLocation(type) { Name = string.IsNullOrEmpty(mLocationName) ? device.SerialNumber : mLocationName };
                location.Id = new LocationDb(connection).Add(location);
                new LocationTreeDb(connection).AddLocation(location.Id, mUpdate.ParentLocationId);
                device.InventoryLocationId = location.Id;
                device.ToolId = AddTool(logInfo, type, location.Id);
                DbRows.InsertAll(connection, "Devices", device);
            }
            else
            {
                var stored = Previous.Device;
                // A location id of 0 or less, or a null tool id, in the update means keep the
                // stored value. A partial update therefore does not detach the device from its
                // location or tool.
                device.InventoryLocationId = device.InventoryLocationId > 0 ? device.InventoryLocationId : stored.InventoryLocationId;
                device.ToolId = device.ToolId ?? stored.ToolId;
                // The row is matched by SerialNumber, not by the location id.
                DbRows.Update(connection, "Devices", device, nameof(WcfDevice.SerialNumber));
                // Moves the device only when a parent is given and differs from the stored one;
                // null leaves the device where it is.
                if (mUpdate.ParentLocationId.HasValue && mUpdate.ParentLocationId != Previous.ParentLocationId)
                    new LocationTreeDb(connection).MoveLocation(device.InventoryLocationId, mUpdate.ParentLocationId.Value);
                if (mUpdate.MasterTool != null)
                    new MasterToolDb(connection, false, mUdfCache).Update(mUpdate.MasterTool);
                if (mUpdate.DefaultTool != null)
                    new DefaultToolUpdater(new List<WcfDefaultTool> { mUpdate.DefaultTool }, false).ManageUpdate(logInfo);
                if (mUpdate.Tool != null)
                    new ToolsDb(connection, false).Update(mUpdate.Tool);
            }
            // Fills an unset parent from the stored one, so after Write the update holds the
            // parent in effect. For a new device with no parent it stays null.
            mUpdate.ParentLocationId = mUpdate.ParentLocationId ?? Previous?.ParentLocationId;
        }

        private int AddTool(LogInfo logInfo, LocationTypes type, int locationId)
        {
            var connection = logInfo.DbConnection;
            var tool = mUpdate.Tool;
            // With no tool sent, one is made from the durable default tool whose part number is
            // the location type's name.
            if (tool == null)
            {
                var defaultTool = new WcfDefaultToolGetter(connection).GetByPartNumberAndIssueBehavior(type.ToString(), IssueBehavior.Durable);
                // When that default tool is missing, a master tool is added first. Its Id, read
                // after Add, links the new default tool, which is saved through
                // DefaultToolUpdater.
                if (defaultTool == null)
                {
                    var masterTool = new WcfMasterTool { PartNumber = type.ToString(), Description = type.ToString(), IssueBehavior = IssueBehavior.Durable };
                    new MasterToolDb(connection, false, mUdfCache).Add(masterTool);
                    defaultTool = new WcfDefaultTool(-1, masterTool.PartNumber, masterTool.Description, masterTool.Id, IssueBehavior.Durable);
                    new DefaultToolUpdater(new List<WcfDefaultTool> { defaultTool }, false).ManageUpdate(logInfo);
                }
                tool = new WcfTool(-1) { MasterToolID = defaultTool.MasterIdDefault, DefaultToolID = defaultTool.Id, SerialNumber = mUpdate.Device.SerialNumber, Quantity = 1 };
                // Stored on the update so that the update carries the tool that was made.
                mUpdate.Tool = tool;
            }
            // Home location and device location are both set to the new location, whether the tool
            // was sent or made.
            tool.HomeLocationID = locationId;
            tool.DeviceLocationID = locationId;
            // The result of Add becomes the device's ToolId.
            return new ToolsDb(connection, false).Add(tool);
        }
    }
}
