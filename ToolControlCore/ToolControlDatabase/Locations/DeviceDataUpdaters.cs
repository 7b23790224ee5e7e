/*
 * Devices report data about themselves, and this code stores that data through updaters built on
 * AbstractDbUpdater. Each updater names an Id, reads the stored state, describes a state as text,
 * checks the update and writes it. They all share the base here, which tags them as location data
 * and returns no event logs. The pocket, region and drawer-sync updaters keep the Pockets and Rois
 * tables in step through PocketRows, whose Delete also takes tools out of the pocket. Sessions and
 * batteries are stored by device location through SessionDb and BatteryDb, and DeviceOnlineUpdater
 * stamps the last connection and sets or clears the offline status of the device's tool.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.UpdateManagers
{
    /// <summary>
    /// Updates of what a device keeps about itself (pockets, regions, sessions, batteries, its
    /// on-line state). The device reports its own events, so these write no event logs.
    /// </summary>
    public abstract class AbstractDeviceDataUpdater<T> : AbstractDbUpdater<T> where T : class
    {
        protected AbstractDeviceDataUpdater(T update, bool checkDatabase) : base(update, checkDatabase)
        {
        }

        protected override EventLogDataTypes DataType => EventLogDataTypes.Location;

        /// <summary>
        /// Returns a new empty list on each call, so no event log entries come from these updaters.
        /// </summary>
        public override List<WcfEventLog> LogChanges(LogInfo logInfo) => new List<WcfEventLog>();
    }

    /// <summary>
    /// Saves a pocket (a new one when its ID is not positive) or deletes it with its region.
    /// </summary>
    public class PocketUpdater : AbstractDeviceDataUpdater<WcfPocket>
    {
        private readonly bool mDelete;

        public PocketUpdater(WcfPocket update, bool checkDatabase, bool delete) : base(update, checkDatabase)
        {
            mDelete = delete;
        }

        protected override int Id => mUpdate.ID;

        protected override bool IsDeleting => mDelete;

        /// <summary>
        /// A pocket with an ID of zero or less is new, so no stored state is read. Write then sees
        /// Previous as null and inserts the pocket; for example, ID 0 becomes an insert and the new
        /// ID is written back onto mUpdate.
        /// </summary>
        protected override WcfPocket ReadStored(DbConnection dbConnection) => mUpdate.ID > 0 ? new WcfPocketGetter(dbConnection).GetByPrimaryKey(mUpdate.ID) : null;

        protected override string Describe(WcfPocket state) => $"Pocket {state.ID} device {state.DeviceLocationID} drawer {state.Drawer} roi {state.ROIID}";

        protected override IEnumerable<ValidationError> ValidateUpdate(LogInfo logInfo)
        {
            // Only saves are checked: the region the pocket points at must already be stored,
            // because the pocket row holds only its ROIID. Deletes skip this check, so a pocket
            // can be removed whatever its region.
            if (mCheckDatabase && !mDelete && new WcfRoiGetter(logInfo.DbConnection).GetByPrimaryKey(mUpdate.ROIID) == null)
                yield return new ValidationError(mUpdate.ID, ValidationErrorTypes.StaleUpdate, FieldTypes.SerialNumber, mUpdate.ROIID.ToString(), "no such region");
        }

        protected override void Write(LogInfo logInfo)
        {
            // Deleting goes through PocketRows.Delete, which also drops the region and clears the
            // tools' PocketID. Saving updates the row when a stored pocket was found and inserts
            // otherwise.
            if (mDelete)
                PocketRows.Delete(logInfo.DbConnection, mUpdate.ID);
            else
                PocketRows.Save(logInfo.DbConnection, mUpdate, Previous != null);
        }
    }

    /// <summary>
    /// Saves the region of a pocket of the device.
    /// </summary>
    public class RoiUpdater : AbstractDeviceDataUpdater<WcfRoi>
    {
        private readonly int mDeviceLocationId;

        public RoiUpdater(WcfRoi update, bool checkDatabase, int deviceLocationId) : base(update, checkDatabase)
        {
            mDeviceLocationId = deviceLocationId;
        }

        protected override int Id => mUpdate.ID;

        protected override WcfRoi ReadStored(DbConnection dbConnection) => new WcfRoiGetter(dbConnection).GetByPrimaryKey(mUpdate.ID);

        protected override string Describe(WcfRoi state) => state.LogInfo();

        protected override IEnumerable<ValidationError> ValidateUpdate(LogInfo logInfo)
        {
            if (mUpdate.Width < 0 || mUpdate.Height < 0)
                yield return new ValidationError(mUpdate.ID, ValidationErrorTypes.OutOfRange, FieldTypes.SerialNumber, mUpdate.LogInfo(), "negative size");
            // With database checks on, the region must already be the ROIID of one of the device's
            // pockets, so this updater changes only attached regions. A new region with ID 0
            // passes only if some pocket of the device has ROIID 0.
            if (mCheckDatabase && !new WcfPocketGetter(logInfo.DbConnection).FilterByDeviceLocation(mDeviceLocationId).Any(p => p.ROIID == mUpdate.ID))
                yield return new ValidationError(mUpdate.ID, ValidationErrorTypes.StaleUpdate, FieldTypes.SerialNumber, mDeviceLocationId.ToString(),
                    "the region is not one of the device's pockets");
        }

        /// <summary>
        /// Previous decides between update and insert; an insert writes the new ID into mUpdate.ID.
        /// </summary>
        protected override void Write(LogInfo logInfo) => PocketRows.SaveRoi(logInfo.DbConnection, mUpdate, Previous != null);
    }

    /// <summary>
    /// Makes the stored pockets of one drawer of a device those the device sent: sent pockets the
    /// drawer has are updated with their regions, the others are added (the new ids set in the
    /// sync info) and stored pockets the device no longer has are deleted, their tools taken out.
    /// </summary>
    public class DeviceDrawerSyncUpdater : AbstractDeviceDataUpdater<WcfDeviceDrawerSyncInfo>
    {
        public DeviceDrawerSyncUpdater(WcfDeviceDrawerSyncInfo update, bool checkDatabase) : base(update, checkDatabase)
        {
        }

        protected override int Id => mUpdate.DeviceLocationID;

        /// <summary>
        /// Builds the stored state in the same shape as the update: each pocket of the device and
        /// drawer, ordered by ID, paired with its region looked up by ROIID (null if that region
        /// row is missing).
        /// </summary>
        protected override WcfDeviceDrawerSyncInfo ReadStored(DbConnection dbConnection)
        {
            var roiGetter = new WcfRoiGetter(dbConnection);
            return new WcfDeviceDrawerSyncInfo
            {
                DeviceLocationID = mUpdate.DeviceLocationID,
                Drawer = mUpdate.Drawer,
                PocketInfo = new WcfPocketGetter(dbConnection).FilterByDeviceLocationAndDrawer(mUpdate.DeviceLocationID, mUpdate.Drawer)
                    .Select(p => new WcfPocketSyncData { Pocket = p, Roi = roiGetter.GetByPrimaryKey(p.ROIID) }).ToList(),
            };
        }

        protected override string Describe(WcfDeviceDrawerSyncInfo state) => state.LogInfo();

        protected override IEnumerable<ValidationError> ValidateUpdate(LogInfo logInfo)
        {
            // Write dereferences every Pocket and Roi, so a missing list or any pocket without its
            // region is reported here as Required.
            if (mUpdate.PocketInfo == null || mUpdate.PocketInfo.Any(p => p.Pocket == null || p.Roi == null))
                yield return new ValidationError(mUpdate.DeviceLocationID, ValidationErrorTypes.Required, FieldTypes.SerialNumber, mUpdate.LogInfo(),
                    "every pocket needs its region");
            // The device is looked up by its inventory location, which is the same int the update
            // carries as DeviceLocationID.
            if (mCheckDatabase && new WcfDeviceGetter(logInfo.DbConnection).GetByInventoryLocationId(mUpdate.DeviceLocationID) == null)
                yield return new ValidationError(mUpdate.DeviceLocationID, ValidationErrorTypes.StaleUpdate, FieldTypes.SerialNumber,
                    mUpdate.DeviceLocationID.ToString(), "no device at the location");
        }

        protected override void Write(LogInfo logInfo)
        {
            var connection = logInfo.DbConnection;
            // Stored pockets are keyed by ID, and each sent pocket found here is removed below, so
            // whatever is left at the end is a pocket the device no longer reports.
            var stored = Previous.PocketInfo.ToDictionary(p => p.Pocket.ID, p => p.Pocket);
            foreach (var info in mUpdate.PocketInfo)
            {
                var pocket = info.Pocket;
                bool exists = stored.TryGetValue(pocket.ID, out var storedPocket);
                // A sent region's own ID is not used. An existing pocket keeps its stored region
                // row, which is overwritten, and a new pocket gets a new region whose ID the
                // insert sets. Example: stored pockets 5 (region 50) and 7 (region 70), sent
                // pockets 5 and 0: pocket 5 rewrites region 50, pocket 0 gets a new region and a
                // new pocket row, and 7 is left for deletion.
                info.Roi.ID = exists ? storedPocket.ROIID : 0;
                PocketRows.SaveRoi(connection, info.Roi, exists);
                // The pocket is forced onto this device and drawer and linked to the region just
                // saved, so the sent values of these fields do not matter.
                pocket.DeviceLocationID = mUpdate.DeviceLocationID;
                pocket.Drawer = mUpdate.Drawer;
                pocket.ROIID = info.Roi.ID;
                PocketRows.Save(connection, pocket, exists);
                // For a new pocket the ID is now the inserted one, which is not a key here, so
                // nothing is removed. A second sent pocket with an already matched ID is then no
                // longer found and is added as a new pocket.
                stored.Remove(pocket.ID);
            }
            // Deleting by the leftover keys also clears those pockets' tools and deletes their
            // regions.
            foreach (var removed in stored.Keys)
                PocketRows.Delete(connection, removed);
        }
    }

    /// <summary>
    /// Stores a session a device reported, under the device's location.
    /// </summary>
    public class SessionUpdater : AbstractDeviceDataUpdater<WcfSession>
    {
        /// <summary>
        /// Not readonly because ReadStored sets it and Write reads it. ReadStored must therefore
        /// run on this instance before Write, or the session is stored under location 0.
        /// </summary>
        private int mDeviceLocationId;

        public SessionUpdater(WcfSession update) : base(update, true)
        {
        }

        protected override int Id => mUpdate.SessionID;

        protected override WcfSession ReadStored(DbConnection dbConnection)
        {
            // Set to -1 when the serial number matches no device; validation then reports the
            // device as missing.
            mDeviceLocationId = new WcfDeviceGetter(dbConnection).GetByPrimaryKey(mUpdate.SerialNumber)?.InventoryLocationId ?? -1;
            return new SessionDb(dbConnection).GetFromIndex(mDeviceLocationId, mUpdate.SessionID);
        }

        protected override string Describe(WcfSession state) => $"Session {state.SessionID} of {state.SerialNumber}";

        protected override IEnumerable<ValidationError> ValidateUpdate(LogInfo logInfo)
        {
            // This check does not consult mCheckDatabase, which the constructor always sets to
            // true anyway.
            if (new WcfDeviceGetter(logInfo.DbConnection).GetByPrimaryKey(mUpdate.SerialNumber) == null)
                yield return new ValidationError(mUpdate.SessionID, ValidationErrorTypes.StaleUpdate, FieldTypes.SerialNumber, mUpdate.SerialNumber, "no such device");
        }

        /// <summary>
        /// Save replaces a stored session with the same location and session ID, or adds one.
        /// </summary>
        protected override void Write(LogInfo logInfo) => new SessionDb(logInfo.DbConnection).Save(mDeviceLocationId, mUpdate);
    }

    /// <summary>
    /// Stores the battery charges a device reported.
    /// </summary>
    public class BatteryUpdater : AbstractDeviceDataUpdater<List<WcfBattery>>
    {
        private readonly int mDeviceLocationId;

        public BatteryUpdater(List<WcfBattery> update, int deviceLocationId) : base(update, true)
        {
            mDeviceLocationId = deviceLocationId;
        }

        /// <summary>
        /// The device location serves as the Id, because a list of batteries has no id of its own.
        /// </summary>
        protected override int Id => mDeviceLocationId;

        protected override List<WcfBattery> ReadStored(DbConnection dbConnection) => new BatteryDb(dbConnection).GetListOfAllForLocation(mDeviceLocationId);

        /// <summary>
        /// Times use the round-trip "o" format, so the text holds the full timestamp.
        /// </summary>
        protected override string Describe(List<WcfBattery> state) =>
            $"Device {mDeviceLocationId} batteries: " + string.Join(", ", state.Select(b => $"{b.BatteryNumber}={b.ChargePercent}% at {b.TimeReported:o}"));

        /// <summary>
        /// Yields one error per battery outside 0-100, with the battery number as the error's id;
        /// for example, charges of 50 and 120 give one error, for the second battery.
        /// </summary>
        protected override IEnumerable<ValidationError> ValidateUpdate(LogInfo logInfo) =>
            mUpdate.Where(b => b.ChargePercent < 0 || b.ChargePercent > 100).Select(b =>
                new ValidationError(b.BatteryNumber, ValidationErrorTypes.OutOfRange, FieldTypes.SerialNumber, b.ChargePercent.ToString(), "charge outside 0-100 %"));

        /// <summary>
        /// Each battery is upserted on its own by device location and battery number; stored
        /// batteries that are missing from the list are kept.
        /// </summary>
        protected override void Write(LogInfo logInfo) => mUpdate.ForEach(b => new BatteryDb(logInfo.DbConnection).Save(mDeviceLocationId, b));
    }

    /// <summary>
    /// Records a device coming on or going off line: the time (its last connection) and the
    /// device-offline status (WcfEventLog.EventType.RetrievedAtEdge) of the device's own tool.
    /// </summary>
    public class DeviceOnlineUpdater : AbstractDeviceDataUpdater<WcfDevice>
    {
        private readonly bool mIsOnline;

        /// <summary>
        /// The update is a bare device holding only the serial number; stored fields come from
        /// Previous.
        /// </summary>
        public DeviceOnlineUpdater(string serialNumber, bool isOnline, bool checkDatabase) : base(new WcfDevice { SerialNumber = serialNumber }, checkDatabase)
        {
            mIsOnline = isOnline;
        }

        /// <summary>
        /// 0 when no device with the serial number is stored.
        /// </summary>
        protected override int Id => Previous?.InventoryLocationId ?? 0;

        protected override WcfDevice ReadStored(DbConnection dbConnection) => new WcfDeviceGetter(dbConnection).GetByPrimaryKey(mUpdate.SerialNumber);

        /// <summary>
        /// Compares by reference to tell the update (the on/off event) from the stored device,
        /// because both are WcfDevice.
        /// </summary>
        protected override string Describe(WcfDevice state) =>
            state == mUpdate ? $"Device {state.SerialNumber} {(mIsOnline ? "on" : "off")} line" : $"Device {state.SerialNumber} last connected {state.LastConnect:o}";

        protected override IEnumerable<ValidationError> ValidateUpdate(LogInfo logInfo)
        {
            if (mCheckDatabase && new WcfDeviceGetter(logInfo.DbConnection).GetByPrimaryKey(mUpdate.SerialNumber) == null)
                yield return new ValidationError(-1, ValidationErrorTypes.StaleUpdate, FieldTypes.SerialNumber, mUpdate.SerialNumber, "no such device");
        }

        protected override void Write(LogInfo logInfo)
        {
            var connection = logInfo.DbConnection;
            // LastConnect is stamped with the log time whether the device comes on or goes off
            // line. An unknown serial number updates no row.
            DbRows.Execute(connection, "UPDATE Devices SET LastConnect = @time WHERE SerialNumber = @serial", "@time", logInfo.LogTime, "@serial", mUpdate.SerialNumber);
            // Without a stored device, or a stored device with no tool of its own, there is no
            // status to set.
            if (Previous?.ToolId == null)
                return;
            var status = new WcfToolStatus
            {
                ToolID = Previous.ToolId.Value,
                StatusID = (int)WcfEventLog.EventType.RetrievedAtEdge,
                EmployeeID = logInfo.EmployeeId,
                DateApplied = logInfo.LogTime,
            };
            var statusDb = new ToolStatusDb(connection);
            // Delete runs before the add, so coming on line only removes the offline status. Going
            // off line removes it and then adds it again with this log time and employee.
            statusDb.Delete(status);
            if (!mIsOnline)
                statusDb.Add(status);
        }
    }

    /// <summary>
    /// Rows of pockets and their regions.
    /// </summary>
    internal static class PocketRows
    {
        public static void Save(DbConnection connection, WcfPocket pocket, bool exists)
        {
            // Insert returns the new ID, which is written back onto the pocket so callers can link
            // to it.
            if (exists)
                DbRows.Update(connection, "Pockets", pocket);
            else
                pocket.ID = DbRows.Insert(connection, "Pockets", pocket);
        }

        public static void SaveRoi(DbConnection connection, WcfRoi roi, bool exists)
        {
            // The inserted region's ID is written back; DeviceDrawerSyncUpdater then copies it
            // into the pocket's ROIID.
            if (exists)
                DbRows.Update(connection, "Rois", roi);
            else
                roi.ID = DbRows.Insert(connection, "Rois", roi);
        }

        /// <summary>
        /// Deletes the pocket and its region; tools in it no longer have a pocket.
        /// </summary>
        public static void Delete(DbConnection connection, int pocketId)
        {
            // Order matters here. Tools are detached first. The region is deleted through a
            // subquery on the pocket row, so that delete must run before the pocket row itself is
            // gone.
            DbRows.Execute(connection, "UPDATE Tools SET PocketID = NULL WHERE PocketID = @id", "@id", pocketId);
            DbRows.Execute(connection, "DELETE FROM Rois WHERE ID IN (SELECT ROIID FROM Pockets WHERE ID = @id)", "@id", pocketId);
            DbRows.Delete(connection, "Pockets", "ID", pocketId);
        }
    }
}
