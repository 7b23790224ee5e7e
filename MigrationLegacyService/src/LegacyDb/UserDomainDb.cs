/*
 * Reads the UserDomains table into a list of UserDomain objects, taking only the Domain text
 * column from each row.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using MigrationLegacyService.LegacyClasses;

namespace MigrationLegacyService.LegacyDb
{
    internal class UserDomainDb
    {
        private readonly SqlConnection mDbConnection;

        public UserDomainDb(SqlConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// Follows the same open-connection, one-reader pattern as the other loaders. An empty
        /// table returns an empty list rather than null.
        /// </summary>
        public List<UserDomain> GetListOfAll()
        {
            const string listSql = "SELECT * FROM UserDomains";

            using (var command = new SqlCommand(listSql, mDbConnection))
            using (var dr = command.ExecuteReader())
            {
                var listToReturn = new List<UserDomain>();

                while (dr.Read())
                {
                    listToReturn.Add(ExtractFromDataReader(dr));
                }

                return listToReturn;
            }
        }

        private static UserDomain ExtractFromDataReader(System.Data.Common.DbDataReader dr)
        {
            // Only Domain is read, so any other column in the SELECT * result is ignored. A NULL
            // Domain becomes an empty string.
            return new UserDomain
                   {
                       Domain = Convert.ToString(dr["Domain"])
                   };
        }
    }
}
