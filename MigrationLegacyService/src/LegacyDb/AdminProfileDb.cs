/*
 * Reads every row of the AdminProfiles table through a connection the caller has already opened,
 * and maps each row to an AdminProfile holding ProfileId and Name. The connection is only stored
 * here and is never opened or closed.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using MigrationLegacyService.LegacyClasses;

namespace MigrationLegacyService.LegacyDb
{
    internal class AdminProfileDb
    {
        private readonly SqlConnection mDbConnection;

        public AdminProfileDb(SqlConnection dbConnection)
        {
            this.mDbConnection = dbConnection;
        }

        public List<AdminProfile> GetListOfAll()
        {
            const string commandText = "SELECT * FROM AdminProfiles";
            using (var cmd = new SqlCommand(commandText, this.mDbConnection))
            {
                using (var dr = cmd.ExecuteReader())
                {
                    var objList = new List<AdminProfile>();
                    while (dr.Read())
                    {
                        objList.Add(ExtractFromDataReader(dr));
                    }
                    return objList;
                }
            }
        }

        /// <summary>
        /// A NULL ProfileId makes Convert.ToInt32 throw, which ends the whole read. A NULL Name
        /// becomes an empty string instead.
        /// </summary>
        private static AdminProfile ExtractFromDataReader(DbDataReader dr)
        {
            return new AdminProfile
            {
                ProfileId = Convert.ToInt32(dr["ProfileId"]),
                Name = Convert.ToString(dr["Name"])
            };
        }
    }
}
