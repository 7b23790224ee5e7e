/*
 * Reads every row of the BoxProfiles table through a SqlConnection supplied by the caller, and
 * turns each row into a BoxProfile that holds its id and name.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using MigrationLegacyService.LegacyClasses;

namespace MigrationLegacyService.LegacyDb
{
    internal class BoxProfileDb
    {
        private readonly SqlConnection mDbConnection;

        public BoxProfileDb(SqlConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// Runs one query and passes each row through ExtractFromDataReader into a list, so an
        /// empty table gives an empty list rather than null. The connection must already be open
        /// when this is called.
        /// </summary>
        public List<BoxProfile> GetListOfAll()
        {
            const string listSql = "SELECT * FROM BoxProfiles";

            using (var command = new SqlCommand(listSql, mDbConnection))
            using (var dr = command.ExecuteReader())
            {
                var listToReturn = new List<BoxProfile>();

                while (dr.Read())
                {
                    listToReturn.Add(ExtractFromDataReader(dr));
                }

                return listToReturn;
            }
        }

        private static BoxProfile ExtractFromDataReader(System.Data.Common.DbDataReader dr)
        {
            // Columns are looked up by name, so their order in SELECT * does not matter. A NULL
            // ProfileId makes Convert.ToInt32 throw, while a NULL Name becomes an empty string.
            return new BoxProfile
                   {
                       ProfileId = Convert.ToInt32(dr["ProfileId"]),
                       Name = Convert.ToString(dr["Name"])
                   };
        }
    }
}
