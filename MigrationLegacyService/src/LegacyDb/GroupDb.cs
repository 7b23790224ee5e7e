/*
 * Loads the whole Groups table into Group objects, even when that table lacks the
 * InactivityTimeout or DrawerOpenTimeout column. GetListOfAll first asks INFORMATION_SCHEMA
 * whether each column exists. It then runs SELECT * and passes both answers to
 * ExtractFromDataReader, which skips columns that are absent. All commands share one caller-owned
 * SqlConnection, which must be open.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using MigrationLegacyService.LegacyClasses;

namespace MigrationLegacyService.LegacyDb
{
    class GroupDb
    {
        private readonly SqlConnection mDbConnection;

        public GroupDb(SqlConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        public List<Group> GetListOfAll()
        {
            const string commandText = @"SELECT * FROM Groups";

            // Both schema checks run before the main reader opens. Without multiple active result
            // sets, a SqlConnection cannot run another command while a SqlDataReader on it is
            // still open.
            var includeInactivityTimeoutColumn = DoesInactivityTimeoutColumnExist();
            var includeDrawerOpenTimeoutColumn = DoesDrawerOpenTimeoutColumnExist();

            using (SqlCommand cmd = new SqlCommand(commandText, mDbConnection))
            {
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    List<Group> items = new List<Group>();
                    // An empty Groups table yields an empty list, not null.
                    while (reader.Read())
                    {
                        items.Add(ExtractFromDataReader(reader, includeInactivityTimeoutColumn, includeDrawerOpenTimeoutColumn));
                    }
                    return items;
                }
            }
        }

        /// <summary>
        /// Returns true when the Groups table has an InactivityTimeout column. The IF/ELSE query
        /// always yields a single int, 1 or 0, so the cast of ExecuteScalar's result never meets
        /// null.
        /// </summary>
        private bool DoesInactivityTimeoutColumnExist()
        {
            const string commandText = @"IF EXISTS
                (select column_name from INFORMATION_SCHEMA.columns WHERE table_name = 'Groups' and column_name = 'InactivityTimeout')
                SELECT 1 ELSE SELECT 0";

            using (SqlCommand cmd = new SqlCommand(commandText, mDbConnection))
            {
                return (int)cmd.ExecuteScalar() == 1;
            }
        }

        /// <summary>
        /// Runs the same check for the DrawerOpenTimeout column. Its answer also decides whether
        /// DrawerOpenLegacy is read.
        /// </summary>
        private bool DoesDrawerOpenTimeoutColumnExist()
        {
            const string commandText = @"IF EXISTS
                (select column_name from INFORMATION_SCHEMA.columns WHERE table_name = 'Groups' and column_name = 'DrawerOpenTimeout')
                SELECT 1 ELSE SELECT 0";

            using (SqlCommand cmd = new SqlCommand(commandText, mDbConnection))
            {
                return (int)cmd.ExecuteScalar() == 1;
            }
        }

        /// <summary>
        /// Maps one row to a Group by column name. Required columns go straight through Convert and
        /// throw InvalidCastException on NULL, while nullable ones are tested with IsDBNull first.
        /// Name uses Convert.ToString, which turns a NULL into an empty string rather than null.
        /// </summary>
        private static Group ExtractFromDataReader(System.Data.Common.DbDataReader dr, bool includeInactivityTimeoutColumn, bool includeDrawerOpenTimeoutColumn)
        {
            // For the last three properties, the column flag is tested first and &&
            // short-circuits, so the reader is never indexed with a missing column name, which
            // would throw IndexOutOfRangeException. For example, when
            // includeDrawerOpenTimeoutColumn is false, DrawerOpenTimeout and DrawerOpenLegacy are
            // both null whatever the row holds. DrawerOpenLegacy has no existence check of its
            // own.
            return new Group() 
            { 
                GroupId = Convert.ToInt32(dr["GroupId"]),
                Name = Convert.ToString(dr["Name"]),
                AuditImages = Convert.IsDBNull(dr["AuditImages"]) ? null : Convert.ToString(dr["AuditImages"]),
                DualAudit = Convert.ToBoolean(dr["DualAudit"]),
                NotYourToolPrompt = Convert.ToBoolean(dr["NotYourToolPrompt"]),
                AutoLogoutTime = Convert.ToDouble(dr["AutoLogoutTime"]),
                CompleteOpens = Convert.ToBoolean(dr["CompleteOpens"]),
                Deactivated = Convert.ToBoolean(dr["Deactivated"]),
                AutoLogoutEnabled = Convert.IsDBNull(dr["AutoLogoutEnabled"]) ? (bool?)null : Convert.ToBoolean(dr["AutoLogoutEnabled"]),
                WorkOrderEntryEnabled = Convert.ToBoolean(dr["WorkOrderEntryEnabled"]),
                SecondLookKitVerify = Convert.ToBoolean(dr["SecondLookKitVerify"]),
                BoxAuditDrawerConfirm = Convert.ToBoolean(dr["BoxAuditDrawerConfirm"]),
                BoxAuditToolConfirm = Convert.ToBoolean(dr["BoxAuditToolConfirm"]),
                AudioAlertLevel = Convert.ToInt32(dr["AudioAlertLevel"]),
                ImageQuality = Convert.ToInt32(dr["ImageQuality"]),
                LogOutWarning = Convert.ToInt32(dr["LogOutWarning"]),
                Language = Convert.IsDBNull(dr["Language"]) ? null : Convert.ToString(dr["Language"]),
                LocalFileServerId = Convert.IsDBNull(dr["LocalFileServerId"]) ? (int?)null : Convert.ToInt32(dr["LocalFileServerId"]),
                OptionsEnabled = Convert.ToBoolean(dr["OptionsEnabled"]),
                ZoneId = Convert.IsDBNull(dr["ZoneId"]) ? (int?)null : Convert.ToInt32(dr["ZoneId"]),
                InactivityTimeout = includeInactivityTimeoutColumn && !Convert.IsDBNull(dr["InactivityTimeout"]) ? Convert.ToInt32(dr["InactivityTimeout"]) : (int?)null,
                DrawerOpenTimeout = includeDrawerOpenTimeoutColumn && !Convert.IsDBNull(dr["DrawerOpenTimeout"]) ? Convert.ToInt32(dr["DrawerOpenTimeout"]) : (int?)null,
                DrawerOpenLegacy = includeDrawerOpenTimeoutColumn && !Convert.IsDBNull(dr["DrawerOpenLegacy"]) ? Convert.ToBoolean(dr["DrawerOpenLegacy"]) : (bool?)null,
            };
        }
    }
}
