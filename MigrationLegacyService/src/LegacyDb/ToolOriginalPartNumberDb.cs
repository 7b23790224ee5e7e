/*
 * Reads every ToolOriginalPartNumbers row into a ToolOriginalPartNumber object, each pairing an
 * original part number with a part number. It uses a caller-owned SqlConnection that must already
 * be open.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using MigrationLegacyService.LegacyClasses;

namespace MigrationLegacyService.LegacyDb
{
    class ToolOriginalPartNumberDb
    {
        private readonly SqlConnection mDbConnection;

        public ToolOriginalPartNumberDb(SqlConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// The query has no ORDER BY, so rows come back in whatever order the server returns them.
        /// An empty table yields an empty list.
        /// </summary>
        public List<ToolOriginalPartNumber> GetListOfAll()
        {
            const string commandText = @"SELECT * FROM ToolOriginalPartNumbers";

            using (SqlCommand cmd = new SqlCommand(commandText, mDbConnection))
            {
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    List<ToolOriginalPartNumber> items = new List<ToolOriginalPartNumber>();
                    while (reader.Read())
                    {
                        items.Add(ExtractFromDataReader(reader));
                    }
                    return items;
                }
            }
        }

        /// <summary>
        /// Both columns use Convert.ToString with no IsDBNull check, so a NULL becomes an empty
        /// string, never null.
        /// </summary>
        private static ToolOriginalPartNumber ExtractFromDataReader(System.Data.Common.DbDataReader dr)
        {
            return new ToolOriginalPartNumber()
            {
                OriginalPartNumber = Convert.ToString(dr["OriginalPartNumber"]),
                PartNumber = Convert.ToString(dr["PartNumber"]),
            };
        }
    }
}
