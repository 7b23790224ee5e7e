/*
 * Loads every child location row with its name, its flags and an optional zone, and converts
 * database NULLs only where the mapper allows them.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using MigrationLegacyService.LegacyClasses;

namespace MigrationLegacyService.LegacyDb
{
    internal class ChildLocationDb
    {
        private readonly SqlConnection mDbConnection;

        public ChildLocationDb(SqlConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// Executes SELECT * on the shared connection and collects one ChildLocation per row. The
        /// connection must be open and must have no other reader active on it.
        /// </summary>
        public List<ChildLocation> GetListOfAll()
        {
            const string listSql = "SELECT * FROM ChildLocations";

            using (var command = new SqlCommand(listSql, mDbConnection))
            using (var dr = command.ExecuteReader())
            {
                var listToReturn = new List<ChildLocation>();

                while (dr.Read())
                {
                    listToReturn.Add(ExtractFromDataReader(dr));
                }

                return listToReturn;
            }
        }

        private static ChildLocation ExtractFromDataReader(System.Data.Common.DbDataReader dr)
        {
            // Only ZoneId is tested for DBNull and becomes a null int?. ChildId, Deactivated and
            // WorkOrderEntryEnabled are converted directly, so a NULL in any of them throws
            // InvalidCastException. For example, a row with ZoneId NULL yields ZoneId == null, and
            // a row with ZoneId 4 yields 4.
            return new ChildLocation
                   {
                       ChildId = Convert.ToInt32(dr["ChildId"]),
                       Location = Convert.ToString(dr["Location"]),
                       Deactivated = Convert.ToBoolean(dr["Deactivated"]),
                       ZoneId = Convert.IsDBNull(dr["ZoneId"]) ? (int?) null : Convert.ToInt32(dr["ZoneId"]),
                       WorkOrderEntryEnabled = Convert.ToBoolean(dr["WorkOrderEntryEnabled"])
                   };
        }
    }
}
