/*
 * Loads every row of the Notifications table. Each row carries an event id and email and text
 * flags, plus an optional employee id, serial number, group id and employee group id.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using MigrationLegacyService.LegacyClasses;

namespace MigrationLegacyService.LegacyDb
{
    internal class NotificationDb
    {
        private readonly SqlConnection mDbConnection;

        public NotificationDb(SqlConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// Collects one Notification per row in read order, following the shared-connection
        /// pattern. Zero rows produce an empty list.
        /// </summary>
        public List<Notification> GetListOfAll()
        {
            const string listSql = "SELECT * FROM Notifications";

            using (var command = new SqlCommand(listSql, mDbConnection))
            using (var dr = command.ExecuteReader())
            {
                var listToReturn = new List<Notification>();

                while (dr.Read())
                {
                    listToReturn.Add(ExtractFromDataReader(dr));
                }

                return listToReturn;
            }
        }

        private static Notification ExtractFromDataReader(System.Data.Common.DbDataReader dr)
        {
            // NotificationId, EventId and the Email and Text flags are required and throw on NULL.
            // The four optional references are each tested with Convert.IsDBNull. For example, a
            // row with only EmployeeId 12 set gives EmployeeId 12, with SerialNumber, GroupId and
            // EmployeeGroupId all null.
            return new Notification
                   {
                       NotificationId = Convert.ToInt32(dr["NotificationId"]),
                       EmployeeId = Convert.IsDBNull(dr["EmployeeId"]) ? (int?) null : Convert.ToInt32(dr["EmployeeId"]),
                       SerialNumber = Convert.IsDBNull(dr["SerialNumber"]) ? null : Convert.ToString(dr["SerialNumber"]),
                       GroupId = Convert.IsDBNull(dr["GroupId"]) ? (int?) null : Convert.ToInt32(dr["GroupId"]),
                       Email = Convert.ToBoolean(dr["Email"]),
                       Text = Convert.ToBoolean(dr["Text"]),
                       EventId = Convert.ToInt32(dr["EventId"]),
                       EmployeeGroupId = Convert.IsDBNull(dr["EmployeeGroupId"]) ? (int?) null : Convert.ToInt32(dr["EmployeeGroupId"])
                   };
        }
    }
}
