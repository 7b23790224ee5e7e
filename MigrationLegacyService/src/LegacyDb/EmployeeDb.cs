/*
 * Loads all employees while coping with two schema variants. Before the main query it asks
 * INFORMATION_SCHEMA whether the Employees table has the BiometricsUpdated and
 * BiometricsFaceUpdated columns. The two resulting flags are passed into ExtractFromDataReader for
 * every row, so rows from a database without those columns leave both dates null instead of
 * failing. All three queries share the caller's open connection and run strictly one after
 * another.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using MigrationLegacyService.LegacyClasses;

namespace MigrationLegacyService.LegacyDb
{
    internal class EmployeeDb
    {
        private readonly SqlConnection mDbConnection;

        public EmployeeDb(SqlConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        public List<Employee> GetListOfAll()
        {
            // Both schema checks must run before ExecuteReader below. While a data reader is open
            // on a SqlConnection, that connection cannot execute another command unless multiple
            // active result sets are enabled.
            var includeBiometricsColumn = DoesBiometricsColumnExist();
            var includeFaceColumn = DoesBiometricsFaceColumnExist();

            const string listSql = "SELECT * FROM Employees";

            using (var command = new SqlCommand(listSql, mDbConnection))
            using (var dr = command.ExecuteReader())
            {
                var listToReturn = new List<Employee>();

                while (dr.Read())
                {
                    listToReturn.Add(ExtractFromDataReader(dr, includeBiometricsColumn, includeFaceColumn));
                }

                return listToReturn;
            }
        }

        /// <summary>
        /// Returns true only when the query selects 1, which happens when a column named
        /// BiometricsUpdated exists on a table named Employees. ExecuteScalar yields a boxed int
        /// here, so the cast to int is exact.
        /// </summary>
        private bool DoesBiometricsColumnExist()
        {
            const string listSql = @"IF EXISTS
                (select column_name from INFORMATION_SCHEMA.columns WHERE table_name = 'Employees' and column_name = 'BiometricsUpdated')
                SELECT 1 ELSE SELECT 0";

            using (var command = new SqlCommand(listSql, mDbConnection))
            {
                return (int) command.ExecuteScalar() == 1;
            }
        }

        /// <summary>
        /// Runs the same test as DoesBiometricsColumnExist, but for BiometricsFaceUpdated. The two
        /// columns are checked separately, so a database may have either one, both, or neither.
        /// </summary>
        private bool DoesBiometricsFaceColumnExist()
        {
            const string listSql = @"IF EXISTS
                (select column_name from INFORMATION_SCHEMA.columns WHERE table_name = 'Employees' and column_name = 'BiometricsFaceUpdated')
                SELECT 1 ELSE SELECT 0";

            using (var command = new SqlCommand(listSql, mDbConnection))
            {
                return (int) command.ExecuteScalar() == 1;
            }
        }

        /// <summary>
        /// Each flag decides whether its biometrics column is read at all. When a flag is false the
        /// column is never touched, because indexing the reader by a name missing from the result
        /// throws IndexOutOfRangeException. When the flag is true, a NULL cell still gives null, so
        /// a null date can mean either no column or no value.
        /// </summary>
        private static Employee ExtractFromDataReader(System.Data.Common.DbDataReader dr, bool includeBiometricsColumn, bool includeFaceColumn)
        {
            // Nullable text columns map NULL to null rather than an empty string, and nullable
            // number and date columns map NULL to a null value. EmployeeId, ForcePasswordChange,
            // Deactivated and ProfileId throw on NULL, while a NULL EmployeeNumber becomes an
            // empty string.
            return new Employee
            {
                EmployeeId = Convert.ToInt32(dr["EmployeeId"]),
                EmployeeNumber = Convert.ToString(dr["EmployeeNumber"]),
                Password = Convert.IsDBNull(dr["Password"]) ? null : Convert.ToString(dr["Password"]),
                ForcePasswordChange = Convert.ToBoolean(dr["ForcePasswordChange"]),
                BadgeNumber = Convert.IsDBNull(dr["BadgeNumber"]) ? null : Convert.ToString(dr["BadgeNumber"]),
                FirstName = Convert.IsDBNull(dr["FirstName"]) ? null : Convert.ToString(dr["FirstName"]),
                MiddleInitial = Convert.IsDBNull(dr["MiddleInitial"]) ? null : Convert.ToString(dr["MiddleInitial"]),
                LastName = Convert.IsDBNull(dr["LastName"]) ? null : Convert.ToString(dr["LastName"]),
                Title = Convert.IsDBNull(dr["Title"]) ? null : Convert.ToString(dr["Title"]),
                Deactivated = Convert.ToBoolean(dr["Deactivated"]),
                Email = Convert.IsDBNull(dr["Email"]) ? null : Convert.ToString(dr["Email"]),
                CellPhone = Convert.IsDBNull(dr["CellPhone"]) ? null : Convert.ToString(dr["CellPhone"]),
                Carrier = Convert.IsDBNull(dr["Carrier"]) ? (int?) null : Convert.ToInt32(dr["Carrier"]),
                ProfileId = Convert.ToInt32(dr["ProfileId"]),
                UserName = Convert.IsDBNull(dr["UserName"]) ? null : Convert.ToString(dr["UserName"]),
                ImageUpdated = Convert.IsDBNull(dr["ImageUpdated"]) ? (DateTime?)null : Convert.ToDateTime(dr["ImageUpdated"]),
                ZoneId = Convert.IsDBNull(dr["ZoneId"]) ? (int?) null : Convert.ToInt32(dr["ZoneId"]),
                BiometricsUpdated = !includeBiometricsColumn ? (DateTime?) null :
                    Convert.IsDBNull(dr["BiometricsUpdated"]) ? null : (DateTime?) Convert.ToDateTime(dr["BiometricsUpdated"]),
                BiometricsFaceUpdated = !includeFaceColumn ? (DateTime?) null :
                    Convert.IsDBNull(dr["BiometricsFaceUpdated"]) ? null : (DateTime?)Convert.ToDateTime(dr["BiometricsFaceUpdated"])
            };
        }
    }
}
