/*
 * Loads the ParentLocations table into ParentLocation objects through a caller-owned
 * SqlConnection, which must be open before GetListOfAll runs. Each row becomes one object, in the
 * order the reader returns the rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using MigrationLegacyService.LegacyClasses;

namespace MigrationLegacyService.LegacyDb
{
    class ParentLocationDb
    {
        private readonly SqlConnection mDbConnection;

        public ParentLocationDb(SqlConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// The using blocks close the reader and dispose the command before the list reaches the
        /// caller, which leaves the connection free for the next query.
        /// </summary>
        public List<ParentLocation> GetListOfAll()
        {
            const string commandText = @"SELECT * FROM ParentLocations";

            using (SqlCommand cmd = new SqlCommand(commandText, mDbConnection))
            {
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    List<ParentLocation> items = new List<ParentLocation>();
                    while (reader.Read())
                    {
                        items.Add(ExtractFromDataReader(reader));
                    }
                    return items;
                }
            }
        }

        /// <summary>
        /// Only ZoneId may be NULL. A NULL in ParentId, Deactivated or WorkOrderEntryEnabled makes
        /// Convert throw InvalidCastException.
        /// </summary>
        private static ParentLocation ExtractFromDataReader(System.Data.Common.DbDataReader dr)
        {
            return new ParentLocation()
            {
                ParentId = Convert.ToInt32(dr["ParentId"]),
                Location = Convert.ToString(dr["Location"]),
                Deactivated = Convert.ToBoolean(dr["Deactivated"]),
                WorkOrderEntryEnabled = Convert.ToBoolean(dr["WorkOrderEntryEnabled"]),
                ZoneId = Convert.IsDBNull(dr["ZoneId"]) ? (int?)null : Convert.ToInt32(dr["ZoneId"]),
            };
        }
    }
}
