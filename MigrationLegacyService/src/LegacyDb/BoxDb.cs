/*
 * Reads all rows of the Boxes table into Box objects over a connection the caller opened and still
 * owns. Two columns may be absent from the table, so GetListOfAll first asks INFORMATION_SCHEMA
 * whether InactivityTimeout and DrawerOpenTimeout exist. It then runs SELECT * and passes both
 * answers to ExtractFromDataReader, which skips reading any column reported missing. When
 * DrawerOpenTimeout is missing, DrawerOpenLegacy is skipped too, so both fields come out null.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using MigrationLegacyService.LegacyClasses;

namespace MigrationLegacyService.LegacyDb
{
    internal class BoxDb
    {
        /// <summary>
        /// The two schema probes and the main query all use this connection, so it must be open
        /// before any of them runs.
        /// </summary>
        private readonly SqlConnection mDbConnection;

        public BoxDb(SqlConnection dbConnection)
        {
            this.mDbConnection = dbConnection;
        }

        public List<Box> GetListOfAll()
        {
            // The probes run before ExecuteReader because a second command cannot execute on one
            // SqlConnection while a reader is still open, unless multiple active result sets are
            // enabled. Their results decide whether the mapper indexes those columns at all, since
            // indexing a column the result set lacks throws IndexOutOfRangeException.
            var includeInactivityTimeoutColumn = DoesInactivityTimeoutColumnExist();
            var includeDrawerOpenTimeoutColumn = DoesDrawerOpenTimeoutColumnExist();

            // SELECT * returns whatever columns the table has, so the same query serves tables
            // with or without the optional columns.
            const string commandText = "SELECT * FROM Boxes";
            using (var cmd = new SqlCommand(commandText, this.mDbConnection))
            {
                using (var dr = cmd.ExecuteReader())
                {
                    var objList = new List<Box>();
                    while (dr.Read())
                    {
                        // Both flags are the same for every row, because they are computed once
                        // per call.
                        objList.Add(ExtractFromDataReader(dr, includeInactivityTimeoutColumn,
                            includeDrawerOpenTimeoutColumn));
                    }
                    // An empty table gives an empty list.
                    return objList;
                }
            }
        }

        /// <summary>
        /// Returns true only when a column named InactivityTimeout exists on a table named Boxes.
        /// For example, if that column is missing the query selects 0, and every Box gets
        /// InactivityTimeout null.
        /// </summary>
        private bool DoesInactivityTimeoutColumnExist()
        {
            // IF EXISTS makes the batch return exactly one row holding 1 or 0, so ExecuteScalar
            // always has a value to read.
            const string commandText = @"IF EXISTS
                (select column_name from INFORMATION_SCHEMA.columns WHERE table_name = 'Boxes' and column_name = 'InactivityTimeout')
                SELECT 1 ELSE SELECT 0";

            using (var cmd = new SqlCommand(commandText, this.mDbConnection))
            {
                // The literal 1 or 0 comes back boxed as an int, so the direct cast to int works.
                return (int) cmd.ExecuteScalar() == 1;
            }
        }

        /// <summary>
        /// This is the same probe for DrawerOpenTimeout. Its answer also decides whether
        /// DrawerOpenLegacy is read.
        /// </summary>
        private bool DoesDrawerOpenTimeoutColumnExist()
        {
                 const string commandText = @"IF EXISTS
                (select column_name from INFORMATION_SCHEMA.columns WHERE table_name = 'Boxes' and column_name = 'DrawerOpenTimeout')
                SELECT 1 ELSE SELECT 0";

            using (var cmd = new SqlCommand(commandText, this.mDbConnection))
            {
                return (int)cmd.ExecuteScalar() == 1;
            }       
        }

        /// <summary>
        /// Columns that were found missing, or that hold NULL, give null.
        /// </summary>
        private static Box ExtractFromDataReader(DbDataReader dr, bool includeInactivityTimeoutColumn, bool includeDrawerOpenTimeoutColumn)
        {
            // Only the fields wrapped in IsDBNull checks stay null for NULL values. Convert turns
            // DBNull into "" for the text fields and throws for the others.
            return new Box
            {
                BoxId = Convert.ToString(dr["BoxId"]),
                BoxName = Convert.ToString(dr["BoxName"]),
                AuditImages = Convert.IsDBNull(dr["AuditImages"]) ? null : Convert.ToString(dr["AuditImages"]),
                DualAudit = Convert.ToBoolean(dr["DualAudit"]),
                NotYourToolPrompt = Convert.ToBoolean(dr["NotYourToolPrompt"]),
                AutoLogoutTime = Convert.ToDouble(dr["AutoLogoutTime"]),
                CompleteOpens = Convert.ToBoolean(dr["CompleteOpens"]),
                Deactivated = Convert.ToBoolean(dr["Deactivated"]),
                AutoLogoutEnabled =
                    Convert.IsDBNull(dr["AutoLogoutEnabled"]) ? null : (bool?) Convert.ToBoolean(dr["AutoLogoutEnabled"]),
                WorkOrderEntryEnabled = Convert.ToBoolean(dr["WorkOrderEntryEnabled"]),
                SecondLookKitVerify = Convert.ToBoolean(dr["SecondLookKitVerify"]),
                BoxAuditDrawerConfirm = Convert.ToBoolean(dr["BoxAuditDrawerConfirm"]),
                BoxAuditToolConfirm = Convert.ToBoolean(dr["BoxAuditToolConfirm"]),
                AudioAlertLevel = Convert.ToInt32(dr["AudioAlertLevel"]),
                ImageQuality = Convert.ToInt32(dr["ImageQuality"]),
                LogOutWarning = Convert.ToInt32(dr["LogOutWarning"]),
                Language = Convert.IsDBNull(dr["Language"]) ? null : Convert.ToString(dr["Language"]),
                LocalFileServerId = Convert.IsDBNull(dr["LocalFileServerId"])
                    ? null
                    : (int?) Convert.ToInt32(dr["LocalFileServerId"]),
                ZoneId = Convert.IsDBNull(dr["ZoneId"]) ? null : (int?) Convert.ToInt32(dr["ZoneId"]),
                InactivityTimeout =
                    !includeInactivityTimeoutColumn || Convert.IsDBNull(dr["InactivityTimeout"]) ? null : (int?) Convert.ToInt32(dr["InactivityTimeout"]),
                DrawerOpenTimeout =
                    !includeDrawerOpenTimeoutColumn || Convert.IsDBNull(dr["DrawerOpenTimeout"]) ? null : (int?)Convert.ToInt32(dr["DrawerOpenTimeout"]),
                DrawerOpenLegacy =
                    !includeDrawerOpenTimeoutColumn || Convert.IsDBNull(dr["DrawerOpenLegacy"]) ? null : (bool?)Convert.ToBoolean(dr["DrawerOpenLegacy"]),
                ComputerName = Convert.ToString(dr["ComputerName"]),
                EmployeeId = Convert.IsDBNull(dr["EmployeeId"]) ? null : (int?)Convert.ToInt32(dr["EmployeeId"]),
                HardwareConfig = Convert.ToInt32(dr["HardwareConfig"]),
                InspectionDate = Convert.IsDBNull(dr["InspectionDate"]) ? null : (DateTime?) Convert.ToDateTime(dr["InspectionDate"]),
                Notes = Convert.IsDBNull(dr["Notes"]) ? null : Convert.ToString(dr["Notes"]),
                SoftwareVersion = Convert.ToString(dr["SoftwareVersion"]),
                Port = Convert.ToInt32(dr["Port"]),
                InheritedOptions = Convert.IsDBNull(dr["InheritedOptions"])? null: (int?) Convert.ToInt32(dr["InheritedOptions"]),
            };
        }
    }
}
