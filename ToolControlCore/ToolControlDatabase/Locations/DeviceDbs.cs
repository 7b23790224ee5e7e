/*
 * Sessions and battery charges that devices report are kept per device location. Both stores write
 * the same way: an UPDATE on the natural key, then an INSERT only when that UPDATE changed no row.
 * Reads map rows to WcfSession and WcfBattery by column name.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// The sessions devices reported, indexed by device location and the device's session id.
    /// </summary>
    public class SessionDb
    {
        private readonly DbConnection mDbConnection;

        public SessionDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// Returns null when the device location has no session with that id.
        /// </summary>
        public WcfSession GetFromIndex(int deviceLocationId, int sessionId) =>
            DbRows.Query<WcfSession>(mDbConnection, "SELECT SessionID, SerialNumber FROM Sessions WHERE DeviceLocationID = @location AND SessionID = @session",
                "@location", deviceLocationId, "@session", sessionId).FirstOrDefault();

        /// <summary>
        /// Adds the session, or replaces the stored one with the same index.
        /// </summary>
        public void Save(int deviceLocationId, WcfSession session)
        {
            // The row count from the UPDATE chooses the path. A count of 0 means no session is
            // stored with this location and session id, so one is inserted; otherwise the serial
            // number is replaced in place.
            if (DbRows.Execute(mDbConnection, "UPDATE Sessions SET SerialNumber = @serial WHERE DeviceLocationID = @location AND SessionID = @session",
                    "@serial", session.SerialNumber, "@location", deviceLocationId, "@session", session.SessionID) == 0)
            {
                DbRows.Execute(mDbConnection, "INSERT INTO Sessions (DeviceLocationID, SessionID, SerialNumber) VALUES (@location, @session, @serial)",
                    "@serial", session.SerialNumber, "@location", deviceLocationId, "@session", session.SessionID);
            }
        }
    }

    /// <summary>
    /// The last charge each device reported for each of its batteries.
    /// </summary>
    public class BatteryDb
    {
        /// <summary>
        /// Shared by both reads, so they return the same columns.
        /// </summary>
        private const string Select = "SELECT DeviceLocationID, BatteryNumber, ChargePercent, TimeReported FROM Batteries";

        private readonly DbConnection mDbConnection;

        public BatteryDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// Ordered by battery number; the list is empty when the location has no batteries.
        /// </summary>
        public List<WcfBattery> GetListOfAllForLocation(int deviceLocationId) =>
            DbRows.Query<WcfBattery>(mDbConnection, Select + " WHERE DeviceLocationID = @location ORDER BY BatteryNumber", "@location", deviceLocationId);

        /// <summary>
        /// Every battery, keyed by its device location.
        /// </summary>
        public List<KeyValuePair<int, WcfBattery>> GetListOfAll() =>
            DbRows.Query(mDbConnection, Select + " ORDER BY DeviceLocationID, BatteryNumber",
                r => new KeyValuePair<int, WcfBattery>(Convert.ToInt32(r["DeviceLocationID"]), DbRows.Map<WcfBattery>(r)));

        public void Save(int deviceLocationId, WcfBattery battery)
        {
            // Keyed by device location and battery number. For example, a second report for
            // battery 2 updates its charge and time, while a first report for battery 3 inserts a
            // row.
            if (DbRows.Execute(mDbConnection, "UPDATE Batteries SET ChargePercent = @charge, TimeReported = @time WHERE DeviceLocationID = @location AND BatteryNumber = @number",
                    "@charge", battery.ChargePercent, "@time", battery.TimeReported, "@location", deviceLocationId, "@number", battery.BatteryNumber) == 0)
            {
                DbRows.Execute(mDbConnection, "INSERT INTO Batteries (DeviceLocationID, BatteryNumber, ChargePercent, TimeReported) VALUES (@location, @number, @charge, @time)",
                    "@charge", battery.ChargePercent, "@time", battery.TimeReported, "@location", deviceLocationId, "@number", battery.BatteryNumber);
            }
        }
    }
}
