/*
 * Loads every Zones row into a Zone object over a caller-owned SqlConnection. The connection must
 * already be open, since GetListOfAll calls ExecuteReader directly.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using MigrationLegacyService.LegacyClasses;

namespace MigrationLegacyService.LegacyDb
{
    class ZoneDb
    {
        private readonly SqlConnection mDbConnection;

        public ZoneDb(SqlConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// The Id, Name and Description columns are read by name, and if one is missing the
        /// reader's indexer throws IndexOutOfRangeException.
        /// </summary>
        public List<Zone> GetListOfAll()
        {
            const string commandText = @"SELECT * FROM Zones";

            using (SqlCommand cmd = new SqlCommand(commandText, mDbConnection))
            {
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    List<Zone> items = new List<Zone>();
                    while (reader.Read())
                    {
                        items.Add(ExtractFromDataReader(reader));
                    }
                    return items;
                }
            }
        }

        /// <summary>
        /// A NULL Id makes Convert.ToInt32 throw, while a NULL Name or Description becomes an empty
        /// string.
        /// </summary>
        private static Zone ExtractFromDataReader(System.Data.Common.DbDataReader dr)
        {
            return new Zone()
            {
                Id = Convert.ToInt32(dr["Id"]),
                Name = Convert.ToString(dr["Name"]),
                Description = Convert.ToString(dr["Description"])
            };
        }
    }
}
