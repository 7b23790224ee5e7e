/*
 * Reads the CombinedMaintenance table in one pass and produces one object per row, holding the
 * tool id, serial number, type and four optional scheduling values.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using MigrationLegacyService.LegacyClasses;

namespace MigrationLegacyService.LegacyDb
{
    internal class CombinedMaintenanceDb
    {
        private readonly SqlConnection mDbConnection;

        public CombinedMaintenanceDb(SqlConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// Uses the same read pattern as the other loaders: one query, one forward-only reader,
        /// rows appended in read order, and reader and command disposed before the list is
        /// returned.
        /// </summary>
        public List<CombinedMaintenance> GetListOfAll()
        {
            const string listSql = "SELECT * FROM CombinedMaintenance";

            using (var command = new SqlCommand(listSql, mDbConnection))
            using (var dr = command.ExecuteReader())
            {
                var listToReturn = new List<CombinedMaintenance>();

                while (dr.Read())
                {
                    listToReturn.Add(ExtractFromDataReader(dr));
                }

                return listToReturn;
            }
        }

        private static CombinedMaintenance ExtractFromDataReader(System.Data.Common.DbDataReader dr)
        {
            // ToolId and Type are required integers and throw on NULL. DueDate, Interval, Uses and
            // Interval2 are checked with Convert.IsDBNull first, so NULL maps to a null value and
            // anything else is converted. For example, Uses 0 stays 0 rather than becoming null.
            return new CombinedMaintenance
                   {
                       ToolId = Convert.ToInt32(dr["ToolId"]),
                       SerialNumber = Convert.ToString(dr["SerialNumber"]),
                       Type = Convert.ToInt32(dr["Type"]),
                       DueDate = Convert.IsDBNull(dr["DueDate"]) ? (DateTime?) null : Convert.ToDateTime(dr["DueDate"]),
                       Interval = Convert.IsDBNull(dr["Interval"]) ? (int?) null : Convert.ToInt32(dr["Interval"]),
                       Uses = Convert.IsDBNull(dr["Uses"]) ? (int?) null : Convert.ToInt32(dr["Uses"]),
                       Interval2 = Convert.IsDBNull(dr["Interval2"]) ? (int?) null : Convert.ToInt32(dr["Interval2"])
                   };
        }
    }
}
