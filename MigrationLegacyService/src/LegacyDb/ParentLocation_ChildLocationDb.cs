/*
 * Reads the ParentLocations_ChildLocations table as pairs of a parent id and a child id, which
 * link the parent and child location lists that LegacyServiceDataDb loads alongside it.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using MigrationLegacyService.LegacyClasses;

namespace MigrationLegacyService.LegacyDb
{
    internal class ParentLocation_ChildLocationDb
    {
        private readonly SqlConnection mDbConnection;

        public ParentLocation_ChildLocationDb(SqlConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// Returns every pair exactly as stored, keeping duplicates. The reader is disposed before
        /// the list goes back to the caller.
        /// </summary>
        public List<ParentLocation_ChildLocation> GetListOfAll()
        {
            const string listSql = "SELECT * FROM ParentLocations_ChildLocations";

            using (var command = new SqlCommand(listSql, mDbConnection))
            using (var dr = command.ExecuteReader())
            {
                var listToReturn = new List<ParentLocation_ChildLocation>();

                while (dr.Read())
                {
                    listToReturn.Add(ExtractFromDataReader(dr));
                }

                return listToReturn;
            }
        }

        private static ParentLocation_ChildLocation ExtractFromDataReader(System.Data.Common.DbDataReader dr)
        {
            // Both ids pass through Convert.ToInt32, which throws on a NULL cell, so one such row
            // aborts the load.
            return new ParentLocation_ChildLocation
                   {
                       ParentId = Convert.ToInt32(dr["ParentId"]),
                       ChildId = Convert.ToInt32(dr["ChildId"])
                   };
        }
    }
}
