/*
 * Reads every row of the Parameters table into Parameter objects over a caller-owned SqlConnection
 * that must already be open. GetListOfAll streams the rows, and ExtractFromDataReader maps each
 * one by column name. Any value column whose cell is NULL is left null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using MigrationLegacyService.LegacyClasses;

namespace MigrationLegacyService.LegacyDb
{
    class ParameterDb
    {
        private readonly SqlConnection mDbConnection;

        public ParameterDb(SqlConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        public List<Parameter> GetListOfAll()
        {
            const string commandText = @"SELECT * FROM Parameters";

            using (SqlCommand cmd = new SqlCommand(commandText, mDbConnection))
            {
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    List<Parameter> items = new List<Parameter>();
                    while (reader.Read())
                    {
                        items.Add(ExtractFromDataReader(reader));
                    }
                    return items;
                }
            }
        }

        /// <summary>
        /// ParametersKey must not be NULL, or Convert.ToInt32 throws InvalidCastException. Name has
        /// no IsDBNull check, so a NULL becomes an empty string.
        /// </summary>
        private static Parameter ExtractFromDataReader(System.Data.Common.DbDataReader dr)
        {
            // ValueLong goes through Convert.ToInt32 into an int?, so a stored value outside the
            // Int32 range, such as 3000000000, throws OverflowException instead of loading.
            return new Parameter() 
            { 
                ParametersKey = Convert.ToInt32(dr["ParametersKey"]),
                Name = Convert.ToString(dr["Name"]),
                ValueText = Convert.IsDBNull(dr["ValueText"]) ? null : Convert.ToString(dr["ValueText"]),
                ValueDateTime = Convert.IsDBNull(dr["ValueDateTime"]) ? (DateTime?) null : Convert.ToDateTime(dr["ValueDateTime"]),
                ValueDouble = Convert.IsDBNull(dr["ValueDouble"]) ? (double?) null : Convert.ToDouble(dr["ValueDouble"]),
                ValueLong = Convert.IsDBNull(dr["ValueLong"]) ? (int?)null : Convert.ToInt32(dr["ValueLong"]),
                ValueBoolean = Convert.IsDBNull(dr["ValueBoolean"]) ? (bool?)null : Convert.ToBoolean(dr["ValueBoolean"]),
            };
        }
    }
}
