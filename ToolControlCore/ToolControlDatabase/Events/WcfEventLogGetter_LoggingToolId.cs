using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlDatabase.Update;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Getters
{
    /// <summary>
    /// Event logs as stored, with ToolId the tool each event was logged under, a page at a time.
    /// </summary>
    public class WcfEventLogGetter_LoggingToolId
    {
        private readonly DbConnection mDbConnection;

        public WcfEventLogGetter_LoggingToolId(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// The events of the given actions (all when none are given), ids and times (both ends
        /// inclusive, open when null), at the location or below it; the root location also has the
        /// events of no location. count is the number of all matches.
        /// </summary>
        public List<WcfEventLog> FilterBy(int offset, int limit, out int count, List<int> actionIds = null, int? startId = null, int? endId = null,
            DateTime? startDate = null, DateTime? endDate = null, int? locationId = null)
        {
            var where = new List<string>();
            var parameters = new List<object>();
            void Add(string condition, string name, object value)
            {
                where.Add(condition);
                parameters.Add(name);
                parameters.Add(value);
            }
            if (actionIds != null && actionIds.Count > 0)
            {
                where.Add($"ActionID IN ({string.Join(", ", actionIds.Select((a, i) => "@action" + i))})");
                parameters.AddRange(actionIds.SelectMany((a, i) => new object[] { "@action" + i, a }));
            }
            if (startId != null) Add("ID >= @startId", "@startId", startId.Value);
            if (endId != null) Add("ID <= @endId", "@endId", endId.Value);
            if (startDate != null) Add("EventTime >= @startDate", "@startDate", startDate.Value);
            if (endDate != null) Add("EventTime <= @endDate", "@endDate", endDate.Value);
            if (locationId != null)
            {
                var unlocated = locationId == ToolControlOperations.EventLog.EventLog.ROOT_LOCATION_ID ? " OR (LocationSourceID IS NULL AND LocationDestID IS NULL)" : "";
                Add("(LocationSourceID IN (SELECT Descendant FROM LocationsClosure WHERE Ancestor = @location) " +
                    "OR LocationDestID IN (SELECT Descendant FROM LocationsClosure WHERE Ancestor = @location)" + unlocated + ")", "@location", locationId.Value);
            }
            var filter = where.Count == 0 ? "" : " WHERE " + string.Join(" AND ", where);
            count = Convert.ToInt32(DbRows.Scalar(mDbConnection, "SELECT COUNT(*) FROM EventLog" + filter, parameters.ToArray()));
            parameters.AddRange(new object[] { "@offset", offset, "@limit", limit });
            return DbRows.Query<WcfEventLog>(mDbConnection, $"SELECT {EventLogDb.COLUMNS} FROM EventLog{filter} ORDER BY ID OFFSET @offset ROWS FETCH NEXT @limit ROWS ONLY",
                parameters.ToArray());
        }
    }
}
