/*
 * Loads all status types with their names in nine languages, a background colour and a set of
 * behaviour flags. Before querying the table it checks INFORMATION_SCHEMA for a CommonNameZh
 * column and passes the answer to the row mapper. As a result, databases without the Ja, Ko and Zh
 * columns still load, with fixed text in those six fields.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using MigrationLegacyService.LegacyClasses;

namespace MigrationLegacyService.LegacyDb
{
    internal class StatusTypeDb
    {
        private readonly SqlConnection mDbConnection;

        public StatusTypeDb(SqlConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        public List<StatusType> GetListOfAll()
        {
            // This check must run before ExecuteReader, because the shared SqlConnection cannot
            // execute the schema query while a reader is open on it.
            var includeNewLanguageColumns = DoNewLanguageColumnsExist();

            const string listSql = "SELECT * FROM StatusTypes";

            using (var command = new SqlCommand(listSql, mDbConnection))
            using (var dr = command.ExecuteReader())
            {
                var listToReturn = new List<StatusType>();

                while (dr.Read())
                {
                    listToReturn.Add(ExtractFromDataReader(dr, includeNewLanguageColumns));
                }

                return listToReturn;
            }
        }

        /// <summary>
        /// Only CommonNameZh is tested, and finding it is taken to mean that all six Ja, Ko and Zh
        /// name columns exist. The query selects 1 or 0, and the cast reads that boxed int.
        /// </summary>
        private bool DoNewLanguageColumnsExist()
        {
            const string listSql = @"IF EXISTS
                (select column_name from INFORMATION_SCHEMA.columns WHERE table_name = 'StatusTypes' and column_name = 'CommonNameZh')
                SELECT 1 ELSE SELECT 0";

            using (var command = new SqlCommand(listSql, mDbConnection))
            {
                return (int) command.ExecuteScalar() == 1;
            }
        }

        /// <summary>
        /// When the flag is false, the six Ja, Ko and Zh columns are never indexed, which avoids
        /// IndexOutOfRangeException, and each of those properties gets the literal "to do". When
        /// the flag is true, they are read like the other names. For example, a database without
        /// the columns gives CommonNameJa "to do", while one that has them gives the stored text.
        /// </summary>
        private static StatusType ExtractFromDataReader(System.Data.Common.DbDataReader dr, bool includeNewLanguageColumns)
        {
            // The En, Es, Fr, It, De and Pt names and BackgroundColor are read unconditionally,
            // and a NULL among them becomes an empty string. A NULL Id or a NULL in any of the
            // nine boolean flags throws InvalidCastException.
            return new StatusType
                   {
                       Id = Convert.ToInt32(dr["Id"]),
                       CommonNameEn = Convert.ToString(dr["CommonNameEn"]),
                       CommonNameEs = Convert.ToString(dr["CommonNameEs"]),
                       CommonNameFr = Convert.ToString(dr["CommonNameFr"]),
                       CommonNameIt = Convert.ToString(dr["CommonNameIt"]),
                       CommonNameDe = Convert.ToString(dr["CommonNameDe"]),
                       CommonNamePt = Convert.ToString(dr["CommonNamePt"]),
                       CommonNameJa = includeNewLanguageColumns ? Convert.ToString(dr["CommonNameJa"]) : "to do",
                       CommonNameKo = includeNewLanguageColumns ? Convert.ToString(dr["CommonNameKo"]) : "to do",
                       CommonNameZh = includeNewLanguageColumns ? Convert.ToString(dr["CommonNameZh"]) : "to do",
                       AbbrvNameEn = Convert.ToString(dr["AbbrvNameEn"]),
                       AbbrvNameEs = Convert.ToString(dr["AbbrvNameEs"]),
                       AbbrvNameFr = Convert.ToString(dr["AbbrvNameFr"]),
                       AbbrvNameIt = Convert.ToString(dr["AbbrvNameIt"]),
                       AbbrvNameDe = Convert.ToString(dr["AbbrvNameDe"]),
                       AbbrvNamePt = Convert.ToString(dr["AbbrvNamePt"]),
                       AbbrvNameJa = includeNewLanguageColumns ? Convert.ToString(dr["AbbrvNameJa"]) : "to do",
                       AbbrvNameKo = includeNewLanguageColumns ? Convert.ToString(dr["AbbrvNameKo"]) : "to do",
                       AbbrvNameZh = includeNewLanguageColumns ? Convert.ToString(dr["AbbrvNameZh"]) : "to do",
                       BackgroundColor = Convert.ToString(dr["BackgroundColor"]),
                       BlockSetWhenPresent = Convert.ToBoolean(dr["BlockSetWhenPresent"]),
                       GenerateAlert = Convert.ToBoolean(dr["GenerateAlert"]),
                       HideIssuedToolState = Convert.ToBoolean(dr["HideIssuedToolState"]),
                       IssuedWarning = Convert.ToBoolean(dr["IssuedWarning"]),
                       ReturnClearPrompt = Convert.ToBoolean(dr["ReturnClearPrompt"]),
                       ReturnWarning = Convert.ToBoolean(dr["ReturnWarning"]),
                       RfidToolboxEnabled = Convert.ToBoolean(dr["RfidToolboxEnabled"]),
                       ToolboxEnabled = Convert.ToBoolean(dr["ToolboxEnabled"]),
                       ToolCribEnabled = Convert.ToBoolean(dr["ToolCribEnabled"])
                   };
        }
    }
}
