/*
 * Reads all rows of Boxes_ParentLocations, each tying a box serial number to a parent location id,
 * and returns them as Box_ParentLocation objects.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using MigrationLegacyService.LegacyClasses;

namespace MigrationLegacyService.LegacyDb
{
    internal class Box_ParentLocationDb
    {
        private readonly SqlConnection mDbConnection;

        public Box_ParentLocationDb(SqlConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// The query has no filter and no ordering, so the list follows whatever row order SQL
        /// Server returns. A table with no rows yields an empty list.
        /// </summary>
        public List<Box_ParentLocation> GetListOfAll()
        {
            const string listSql = "SELECT * FROM Boxes_ParentLocations";

            using (var command = new SqlCommand(listSql, mDbConnection))
            using (var dr = command.ExecuteReader())
            {
                var listToReturn = new List<Box_ParentLocation>();

                while (dr.Read())
                {
                    listToReturn.Add(ExtractFromDataReader(dr));
                }

                return listToReturn;
            }
        }

        private static Box_ParentLocation ExtractFromDataReader(System.Data.Common.DbDataReader dr)
        {
            // Values come from named columns. ParentId must be non-NULL or Convert.ToInt32 throws,
            // and a NULL SerialNumber turns into an empty string.
            return new Box_ParentLocation
                   {
                       SerialNumber = Convert.ToString(dr["SerialNumber"]),
                       ParentId = Convert.ToInt32(dr["ParentId"])
                   };
        }
    }
}
