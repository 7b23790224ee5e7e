/*
 * Reads every row of the ApplyToAllParts table over a caller-supplied SqlConnection and maps each
 * row to an ApplyToAllPart. GetListOfAll runs the query and hands each row to
 * ExtractFromDataReader, which reads the columns by name.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using MigrationLegacyService.LegacyClasses;

namespace MigrationLegacyService.LegacyDb
{
    internal class ApplyToAllPartDb
    {
        /// <summary>
        /// The connection is never opened, closed or disposed here, so the caller must open it
        /// first.
        /// </summary>
        private readonly SqlConnection mDbConnection;

        public ApplyToAllPartDb(SqlConnection dbConnection)
        {
            this.mDbConnection = dbConnection;
        }

        public List<ApplyToAllPart> GetListOfAll()
        {
            const string commandText = "SELECT * FROM ApplyToAllParts";
            using (var cmd = new SqlCommand(commandText, this.mDbConnection))
            {
                // Disposing the reader frees the connection, which can hold only one open reader
                // unless MARS is enabled.
                using (var dr = cmd.ExecuteReader())
                {
                    var objList = new List<ApplyToAllPart>();
                    // An empty table gives an empty list, not null.
                    while (dr.Read())
                    {
                        objList.Add(ExtractFromDataReader(dr));
                    }
                    return objList;
                }
            }
        }

        /// <summary>
        /// ImageUpdated is the only column here with a DBNull check; NULLs in the other columns
        /// become 0, false or "" through Convert.
        /// </summary>
        private static ApplyToAllPart ExtractFromDataReader(DbDataReader dr)
        {
            // Columns are read by name, so their order under SELECT * does not matter.
            return new ApplyToAllPart
            {
                PartNumber = Convert.ToString(dr["PartNumber"]),
                ToolName = Convert.ToString(dr["ToolName"]),
                VerificationRequired = Convert.ToBoolean(dr["VerificationRequired"]),
                Id = Convert.ToInt32(dr["Id"]),
                ImageUpdated = Convert.IsDBNull(dr["ImageUpdated"]) ? null : (DateTime?) Convert.ToDateTime(dr["ImageUpdated"])
            };
        }
    }
}
