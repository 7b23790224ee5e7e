/*
 * Reads every LocalFileServers row and returns each server's id, path and optional notes as a
 * LocalFileServer.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using MigrationLegacyService.LegacyClasses;

namespace MigrationLegacyService.LegacyDb
{
    internal class LocalFileServerDb
    {
        private readonly SqlConnection mDbConnection;

        public LocalFileServerDb(SqlConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// Runs one SELECT * with no filter. The connection must be open with no other reader
        /// active, and the list is complete before the reader is disposed.
        /// </summary>
        public List<LocalFileServer> GetListOfAll()
        {
            const string listSql = "SELECT * FROM LocalFileServers";

            using (var command = new SqlCommand(listSql, mDbConnection))
            using (var dr = command.ExecuteReader())
            {
                var listToReturn = new List<LocalFileServer>();

                while (dr.Read())
                {
                    listToReturn.Add(ExtractFromDataReader(dr));
                }

                return listToReturn;
            }
        }

        private static LocalFileServer ExtractFromDataReader(System.Data.Common.DbDataReader dr)
        {
            // Notes is the only column checked for DBNull, so a NULL there stays null. ServerPath
            // uses plain Convert.ToString, so a NULL path becomes an empty string, and a NULL Id
            // throws.
            return new LocalFileServer
                   {
                       Id = Convert.ToInt32(dr["Id"]),
                       ServerPath = Convert.ToString(dr["ServerPath"]),
                       Notes = Convert.IsDBNull(dr["Notes"]) ? null : Convert.ToString(dr["Notes"])
                   };
        }
    }
}
