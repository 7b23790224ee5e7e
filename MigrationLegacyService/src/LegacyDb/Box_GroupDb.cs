/*
 * Loads the whole Boxes_Groups link table, pairing box serial numbers with group ids, through a
 * SqlConnection that the caller owns and has opened.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using MigrationLegacyService.LegacyClasses;

namespace MigrationLegacyService.LegacyDb
{
    internal class Box_GroupDb
    {
        private readonly SqlConnection mDbConnection;

        public Box_GroupDb(SqlConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// Builds the list row by row while the reader is open. Both using blocks close the reader
        /// and the command before the list reaches the caller, which leaves the connection free for
        /// its next query.
        /// </summary>
        public List<Box_Group> GetListOfAll()
        {
            const string listSql = "SELECT * FROM Boxes_Groups";

            using (var command = new SqlCommand(listSql, mDbConnection))
            using (var dr = command.ExecuteReader())
            {
                var listToReturn = new List<Box_Group>();

                while (dr.Read())
                {
                    listToReturn.Add(ExtractFromDataReader(dr));
                }

                return listToReturn;
            }
        }

        private static Box_Group ExtractFromDataReader(System.Data.Common.DbDataReader dr)
        {
            // GroupId goes through Convert.ToInt32, which throws on a NULL cell, so a single such
            // row stops the whole load.
            return new Box_Group
                   {
                       SerialNumber = Convert.ToString(dr["SerialNumber"]),
                       GroupId = Convert.ToInt32(dr["GroupId"])
                   };
        }
    }
}
