using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// The PendingUpdates table: changes each device (by its inventory location) still has to
    /// receive. Rows are sent oldest first and deleted once delivered.
    /// </summary>
    public class PendingUpdateDb
    {
        public const string TABLE_NAME = "PendingUpdates";

        /// <summary>
        /// Rows per INSERT statement, within SQL Server's limit of 2100 parameters.
        /// </summary>
        private const int INSERT_BATCH_SIZE = 300;

        private const string SELECT_SQL = "SELECT UpdateType, UpdateId, LocationId, ToolId, SecondaryId, TimeUpdated FROM PendingUpdates";

        private readonly DbConnection mDbConnection;

        public PendingUpdateDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// Inserts all the updates into the named pending-update table, several rows per statement.
        /// </summary>
        public void Add(List<WcfPendingUpdate> updates, string tableName)
        {
            if (!TableCreation.Tables.Any(t => t.Name == tableName))
            {
                throw new ArgumentException($"Unknown table {tableName}", nameof(tableName));
            }
            for (int start = 0; start < updates.Count; start += INSERT_BATCH_SIZE)
            {
                var batch = updates.Skip(start).Take(INSERT_BATCH_SIZE).ToList();
                var parameters = new List<object>();
                var rows = batch.Select((u, i) =>
                {
                    parameters.AddRange(new object[] { "@type" + i, u.UpdateType, "@id" + i, u.UpdateId, "@loc" + i, u.LocationId, "@tool" + i, u.ToolId,
                                                       "@sec" + i, u.SecondaryId, "@time" + i, u.TimeUpdated });
                    return $"(@type{i}, @id{i}, @loc{i}, @tool{i}, @sec{i}, @time{i})";
                }).ToList();
                DbRows.Execute(mDbConnection, $"INSERT INTO {tableName} (UpdateType, UpdateId, LocationId, ToolId, SecondaryId, TimeUpdated) VALUES {string.Join(", ", rows)}",
                    parameters.ToArray());
            }
        }

        /// <summary>
        /// Queues the update for its device location, replacing an older one for the same item.
        /// </summary>
        public void UpdateForDevice(WcfPendingUpdate update)
        {
            DbRows.Execute(mDbConnection,
                "DELETE FROM PendingUpdates WHERE UpdateType = @type AND UpdateId = @id AND LocationId = @loc AND ToolId = @tool AND SecondaryId = @sec; " +
                "INSERT INTO PendingUpdates (UpdateType, UpdateId, LocationId, ToolId, SecondaryId, TimeUpdated) VALUES (@type, @id, @loc, @tool, @sec, @time)",
                "@type", update.UpdateType, "@id", update.UpdateId, "@loc", update.LocationId, "@tool", update.ToolId, "@sec", update.SecondaryId,
                "@time", update.TimeUpdated);
        }

        /// <summary>
        /// Queues the update for every device whose location is not deactivated.
        /// </summary>
        public void UpdateForActiveDevices(WcfPendingUpdate update)
        {
            var locationIds = DbRows.Values<int>(mDbConnection,
                "SELECT d.InventoryLocationID FROM Devices AS d INNER JOIN Locations AS l ON l.ID = d.InventoryLocationID WHERE l.Deactivated = 0");
            foreach (var locationId in locationIds.Distinct())
            {
                UpdateForDevice(new WcfPendingUpdate(update.UpdateType, update.ToolId, locationId, update.TimeUpdated, update.UpdateId, update.SecondaryId));
            }
        }

        /// <summary>
        /// The oldest update waiting for the device location, or null.
        /// </summary>
        public WcfPendingUpdate GetTopPriorityByLocationId(int locationId)
        {
            return DbRows.Query<WcfPendingUpdate>(mDbConnection, SELECT_SQL.Replace("SELECT", "SELECT TOP 1") + " WHERE LocationId = @loc ORDER BY TimeUpdated, ID",
                "@loc", locationId).FirstOrDefault();
        }

        /// <summary>
        /// Up to limit of the oldest updates of one type waiting for the device location.
        /// </summary>
        public List<WcfPendingUpdate> GetByTypeForLocationWithLimit(PendingUpdateTypes updateType, int locationId, int limit)
        {
            return DbRows.Query<WcfPendingUpdate>(mDbConnection, SELECT_SQL.Replace("SELECT", "SELECT TOP (@limit)") + " WHERE UpdateType = @type AND LocationId = @loc ORDER BY TimeUpdated, ID",
                "@limit", limit, "@type", updateType, "@loc", locationId);
        }

        /// <summary>
        /// Removes a delivered update, and any older copy of it; a newer one queued meanwhile stays.
        /// </summary>
        public void Delete(WcfPendingUpdate update)
        {
            using (var command = DbRows.Command(mDbConnection,
                "DELETE FROM PendingUpdates WHERE UpdateType = @type AND UpdateId = @id AND LocationId = @loc AND ToolId = @tool AND SecondaryId = @sec AND TimeUpdated <= @time",
                "@type", update.UpdateType, "@id", update.UpdateId, "@loc", update.LocationId, "@tool", update.ToolId, "@sec", update.SecondaryId,
                "@time", update.TimeUpdated))
            {
                // The time as read back (to the millisecond); as DATETIME it would be rounded to 1/300 s, possibly below the stored time.
                command.Parameters["@time"].DbType = System.Data.DbType.DateTime2;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Drops everything queued for the tool except remotely requested status changes.
        /// </summary>
        public void DeleteAllExceptRemoteStatusChangesForToolId(int toolId)
        {
            DbRows.Execute(mDbConnection, "DELETE FROM PendingUpdates WHERE ToolId = @tool AND UpdateType NOT IN (@update, @clear)",
                "@tool", toolId, "@update", PendingUpdateTypes.StatusUpdate, "@clear", PendingUpdateTypes.StatusClear);
        }
    }
}
