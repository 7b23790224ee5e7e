/*
 * Reads the Employees_Boxes table, where each row links an employee id to a box serial number and
 * a profile id, and returns every row as an Employee_Box.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using MigrationLegacyService.LegacyClasses;

namespace MigrationLegacyService.LegacyDb
{
    internal class Employee_BoxDb
    {
        private readonly SqlConnection mDbConnection;

        public Employee_BoxDb(SqlConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// The result holds one entry per row in read order, duplicates included. Nothing is
        /// de-duplicated here or checked against the employee or box lists.
        /// </summary>
        public List<Employee_Box> GetListOfAll()
        {
            const string listSql = "SELECT * FROM Employees_Boxes";

            using (var command = new SqlCommand(listSql, mDbConnection))
            using (var dr = command.ExecuteReader())
            {
                var listToReturn = new List<Employee_Box>();

                while (dr.Read())
                {
                    listToReturn.Add(ExtractFromDataReader(dr));
                }

                return listToReturn;
            }
        }

        private static Employee_Box ExtractFromDataReader(System.Data.Common.DbDataReader dr)
        {
            // EmployeeId and ProfileId must be non-NULL, because Convert.ToInt32 throws on DBNull.
            // A NULL SerialNumber becomes an empty string.
            return new Employee_Box
                   {
                       EmployeeId = Convert.ToInt32(dr["EmployeeId"]),
                       SerialNumber = Convert.ToString(dr["SerialNumber"]),
                       ProfileId = Convert.ToInt32(dr["ProfileId"])
                   };
        }
    }
}
