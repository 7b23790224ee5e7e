using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// One message to send for an event: by e-mail to EmailAddress, or (SendEmail false) as a text
    /// to CellPhone through the carrier's gateway. SourceId is the notification's location.
    /// </summary>
    public class NotificationOut
    {
        public int SourceId { get; set; }
        public int? DestEmployeeId { get; set; }
        public int? DestGroupId { get; set; }
        public bool SendEmail { get; set; }
        public string EmailAddress { get; set; }
        public string CellPhone { get; set; }
        public int Carrier { get; set; }
    }

    /// <summary>
    /// The Notifications table: who is told when a tool at a location (or below it) gets a status.
    /// </summary>
    public class NotificationsDb
    {
        private readonly DbConnection mDbConnection;

        /// <summary>
        /// readOnlyDespiteVersionStamp is accepted like the other tables' classes; this table has
        /// no version stamp.
        /// </summary>
        public NotificationsDb(DbConnection dbConnection, bool readOnlyDespiteVersionStamp = false)
        {
            mDbConnection = dbConnection;
        }

        public List<WcfNotificationUpdate> GetListOfAll() =>
            DbRows.Query<WcfNotificationUpdate>(mDbConnection, "SELECT ID, LocationId, StatusTypeId, EmployeeId, GroupId FROM Notifications ORDER BY ID");

        public WcfNotificationUpdate GetById(int id) =>
            DbRows.Query<WcfNotificationUpdate>(mDbConnection, "SELECT ID, LocationId, StatusTypeId, EmployeeId, GroupId FROM Notifications WHERE ID = @id", "@id", id)
                  .FirstOrDefault();

        /// <summary>
        /// The messages for a status at a source location: every notification of that status at
        /// the location or one of its ancestors, for its active employee or each active member of
        /// its group; an e-mail where the employee has an address, a text where a cell phone and
        /// carrier.
        /// </summary>
        public List<NotificationOut> GetRecipientsForEvent(ToolStatuses statusType, int locationSourceId)
        {
            var rows = DbRows.Query<NotificationOut>(mDbConnection,
                "SELECT DISTINCT n.LocationId AS SourceId, n.EmployeeId AS DestEmployeeId, n.GroupId AS DestGroupId, e.Email, e.CellPhone, e.Carrier FROM Notifications AS n " +
                "INNER JOIN LocationsClosure AS lc ON lc.Ancestor = n.LocationId " +
                "LEFT JOIN Groups AS g ON g.ID = n.GroupId " +
                "LEFT JOIN EmployeesGroups AS eg ON eg.GroupID = g.ID AND g.Deactivated = 0 " +
                "INNER JOIN Employees AS e ON e.ID = COALESCE(n.EmployeeId, eg.EmployeeID) " +
                "WHERE lc.Descendant = @source AND n.StatusTypeId = @status AND e.Deactivated = 0",
                r => new NotificationOut
                {
                    SourceId = r.GetInt32(0),
                    DestEmployeeId = r.IsDBNull(1) ? (int?)null : r.GetInt32(1),
                    DestGroupId = r.IsDBNull(2) ? (int?)null : r.GetInt32(2),
                    EmailAddress = r.IsDBNull(3) ? null : r.GetString(3),
                    CellPhone = r.IsDBNull(4) ? null : r.GetString(4),
                    Carrier = r.IsDBNull(5) ? 0 : r.GetInt32(5),
                },
                "@source", locationSourceId, "@status", (int)statusType);

            var result = new List<NotificationOut>();
            foreach (var row in rows)
            {
                if (!string.IsNullOrWhiteSpace(row.EmailAddress))
                {
                    result.Add(new NotificationOut { SourceId = row.SourceId, DestEmployeeId = row.DestEmployeeId, DestGroupId = row.DestGroupId, SendEmail = true, EmailAddress = row.EmailAddress });
                }
                if (!string.IsNullOrWhiteSpace(row.CellPhone) && row.Carrier != 0)
                {
                    result.Add(new NotificationOut { SourceId = row.SourceId, DestEmployeeId = row.DestEmployeeId, DestGroupId = row.DestGroupId, CellPhone = row.CellPhone, Carrier = row.Carrier });
                }
            }
            return result;
        }
    }
}
