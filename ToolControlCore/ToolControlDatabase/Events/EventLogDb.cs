using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ToolControlSystem.Wcf;
using ToolControlSystem.Wcf.DbStreaming;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// The EventLog table: events are added one at a time, read for display by time and location,
    /// and purged by age. The action is stored in the column ActionID.
    /// </summary>
    public class EventLogDb
    {
        private const int DELETE_BATCH_SIZE = 5000;

        /// <summary>
        /// The columns of an event, named as WcfEventLog's properties.
        /// </summary>
        internal const string COLUMNS = "ID, EventTime, ActionID AS Action, DataType, DataIDWas, DataIDIs, Data, EmployeeID, AffectedEmployeeID, GroupID, ToolID, " +
                                        "DeviceID, Drawer, RoiID, LocationSourceID, LocationDestID, LocationGenericID, ParentSourceID, ParentDestID, ParentAffEmpID, " +
                                        "ParentGroupID, Quantity, WorkOrder";

        private const string SELECT_SQL = "SELECT " + COLUMNS + " FROM EventLog";

        private readonly DbConnection mDbConnection;

        /// <summary>
        /// readOnlyDespiteVersionStamp is accepted for the callers that stream or append rows;
        /// this table has no version stamp, so it changes nothing here.
        /// </summary>
        public EventLogDb(DbConnection dbConnection, bool readOnlyDespiteVersionStamp = false)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// Stores the event and sets its ID to the new row's.
        /// </summary>
        public void AddEventLog(WcfEventLog log)
        {
            using (var command = DbRows.Command(mDbConnection,
                "INSERT INTO EventLog (EventTime, ActionID, DataType, DataIDWas, DataIDIs, Data, EmployeeID, AffectedEmployeeID, GroupID, ToolID, DeviceID, Drawer, " +
                "RoiID, LocationSourceID, LocationDestID, LocationGenericID, ParentSourceID, ParentDestID, ParentAffEmpID, ParentGroupID, Quantity, WorkOrder) " +
                "VALUES (@time, @action, @dataType, @was, @is, @data, @emp, @affEmp, @group, @tool, @device, @drawer, @roi, @src, @dest, @generic, " +
                "@parentSrc, @parentDest, @parentAffEmp, @parentGroup, @qty, @wo); SELECT CAST(SCOPE_IDENTITY() AS BIGINT)",
                "@time", log.EventTime, "@action", log.Action, "@dataType", log.DataType, "@was", log.DataIDWas, "@is", log.DataIDIs, "@data", log.Data,
                "@emp", log.EmployeeId, "@affEmp", log.AffectedEmployeeId, "@group", log.GroupID, "@tool", log.ToolId, "@device", log.DeviceID,
                "@drawer", log.Drawer, "@roi", log.RoiID, "@src", log.LocationSourceID, "@dest", log.LocationDestID, "@generic", log.LocationGenericID,
                "@parentSrc", log.ParentSourceID, "@parentDest", log.ParentDestID, "@parentAffEmp", log.ParentAffEmpID, "@parentGroup", log.ParentGroupID,
                "@qty", log.Quantity, "@wo", log.WorkOrder))
            {
                // Nulls are sent typed as their columns, not as text.
                foreach (DbParameter parameter in command.Parameters)
                {
                    if (parameter.Value == DBNull.Value)
                    {
                        parameter.DbType = parameter.ParameterName == "@qty" ? DbType.Decimal : parameter.ParameterName == "@data" || parameter.ParameterName == "@wo" ? DbType.String : DbType.Int32;
                    }
                }
                log.ID = Convert.ToInt64(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// The events between the filter's times (open ends allowed) whose source or destination
        /// is the filter's location, oldest first.
        /// </summary>
        public List<WcfEventLog> GetDisplayByEventStreamRequest(WcfEventLogStreamFilter filter)
        {
            var where = new List<string>();
            var parameters = new List<object>();
            if (filter?.StartTime != null)
            {
                where.Add("EventTime >= @start");
                parameters.AddRange(new object[] { "@start", filter.StartTime.Value });
            }
            if (filter?.EndTime != null)
            {
                where.Add("EventTime <= @end");
                parameters.AddRange(new object[] { "@end", filter.EndTime.Value });
            }
            if (filter?.LocationId != null)
            {
                where.Add("(LocationSourceID = @location OR LocationDestID = @location)");
                parameters.AddRange(new object[] { "@location", filter.LocationId.Value });
            }
            var sql = SELECT_SQL + (where.Count == 0 ? "" : " WHERE " + string.Join(" AND ", where)) + " ORDER BY EventTime, ID";
            return DbRows.Query<WcfEventLog>(mDbConnection, sql, parameters.ToArray());
        }

        /// <summary>
        /// How many events are older than maxDateUtc.
        /// </summary>
        public int GetCount(DateTime maxDateUtc)
        {
            return Convert.ToInt32(DbRows.Scalar(mDbConnection, "SELECT COUNT(*) FROM EventLog WHERE EventTime < @max", "@max", maxDateUtc));
        }

        /// <summary>
        /// Deletes the events older than maxDateUtc in batches, reporting the running total after
        /// each batch; returns the total.
        /// </summary>
        public int DeleteByMaxDate(DateTime maxDateUtc, Action<int> progress)
        {
            int total = 0;
            int deleted;
            do
            {
                deleted = DbRows.Execute(mDbConnection,
                    "DELETE FROM EventLog WHERE ID IN (SELECT TOP (@batch) ID FROM EventLog WHERE EventTime < @max ORDER BY ID)",
                    "@batch", DELETE_BATCH_SIZE, "@max", maxDateUtc);
                total += deleted;
                progress?.Invoke(total);
            }
            while (deleted > 0);
            return total;
        }
    }
}
