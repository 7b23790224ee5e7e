/*
 * Reads every row of the Employees_Groups table into Employee_Group objects over a SqlConnection
 * supplied by the caller. GetListOfAll runs the query and passes each row to
 * ExtractFromDataReader, which maps the columns by name. The connection must already be open, and
 * this class never closes it.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using MigrationLegacyService.LegacyClasses;

namespace MigrationLegacyService.LegacyDb
{
    class Employee_GroupDb
    {
        /// <summary>
        /// The caller owns this connection; this class neither opens nor disposes it.
        /// </summary>
        private readonly SqlConnection mDbConnection;

        public Employee_GroupDb(SqlConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        public List<Employee_Group> GetListOfAll()
        {
            const string commandText = @"SELECT * FROM Employees_Groups";

            using (SqlCommand cmd = new SqlCommand(commandText, mDbConnection))
            {
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    List<Employee_Group> items = new List<Employee_Group>();
                    while (reader.Read())
                    {
                        items.Add(ExtractFromDataReader(reader));
                    }
                    return items;
                }
            }
        }

        /// <summary>
        /// All three columns go through Convert.ToInt32 with no DBNull check, so a NULL in any of
        /// them throws InvalidCastException.
        /// </summary>
        private static Employee_Group ExtractFromDataReader(System.Data.Common.DbDataReader dr)
        {
            return new Employee_Group()
            {
                EmployeeId = Convert.ToInt32(dr["EmployeeId"]),
                GroupId = Convert.ToInt32(dr["GroupId"]),
                ProfileId = Convert.ToInt32(dr["ProfileId"]),
            };
        }
    }
}
