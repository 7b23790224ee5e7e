/*
 * Loads the Groups_ParentLocations link table as pairs of a group id and a parent location id,
 * using the caller's open connection.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using MigrationLegacyService.LegacyClasses;

namespace MigrationLegacyService.LegacyDb
{
    internal class Group_ParentLocationDb
    {
        private readonly SqlConnection mDbConnection;

        public Group_ParentLocationDb(SqlConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// Disposes the reader before returning, so that LegacyServiceDataDb can run the next
        /// table's query on the same connection. An empty table gives an empty list.
        /// </summary>
        public List<Group_ParentLocation> GetListOfAll()
        {
            const string listSql = "SELECT * FROM Groups_ParentLocations";

            using (var command = new SqlCommand(listSql, mDbConnection))
            using (var dr = command.ExecuteReader())
            {
                var listToReturn = new List<Group_ParentLocation>();

                while (dr.Read())
                {
                    listToReturn.Add(ExtractFromDataReader(dr));
                }

                return listToReturn;
            }
        }

        private static Group_ParentLocation ExtractFromDataReader(System.Data.Common.DbDataReader dr)
        {
            // Both ids are required. A NULL in either column makes Convert.ToInt32 throw, which
            // stops the load.
            return new Group_ParentLocation
                   {
                       GroupId = Convert.ToInt32(dr["GroupId"]),
                       ParentId = Convert.ToInt32(dr["ParentId"])
                   };
        }
    }
}
