using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlDatabase.ChangeLogging;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.UpdateManagers
{
    /// <summary>
    /// The validation errors the people updaters share.
    /// </summary>
    internal static class UpdateErrors
    {
        public static ValidationError Error(int id, ValidationErrorTypes type, string value, string description) =>
            new ValidationError(id, type, FieldTypes.SerialNumber, value, description);

        public static bool Any(DbConnection connection, string countSql, params object[] parameters) =>
            Convert.ToInt32(DbRows.Scalar(connection, countSql, parameters)) > 0;

        /// <summary>
        /// An error for each id that names no row of the table (meeting the condition).
        /// </summary>
        public static IEnumerable<ValidationError> Missing(DbConnection connection, int ownerId, string table, IEnumerable<int> ids, string what, string condition = null)
        {
            return (ids ?? Enumerable.Empty<int>()).Distinct()
                .Where(id => !Any(connection, $"SELECT COUNT(*) FROM {table} WHERE ID = @id" + (condition == null ? "" : " AND " + condition), "@id", id))
                .Select(id => Error(ownerId, ValidationErrorTypes.NotApplicable, id.ToString(), $"{what} {id} not found")).ToList();
        }
    }

    /// <summary>
    /// Profiles granted at locations (to an employee or a group) as text and as event logs.
    /// </summary>
    internal static class ProfileLogs
    {
        public static string Text(IEnumerable<WcfProfileRelation> relations) =>
            string.Join(",", relations.Select(r => (r.TargetID, r.ProfileID)).Distinct().OrderBy(r => r).Select(r => $"{r.TargetID}:{r.ProfileID}"));

        /// <summary>
        /// No logs when the update leaves the relations as they are (now is null).
        /// </summary>
        public static IEnumerable<WcfEventLog> Differences(LogInfo logInfo, string owner, IEnumerable<WcfProfileRelation> was, IEnumerable<WcfProfileRelation> now)
        {
            if (now == null)
            {
                return Enumerable.Empty<WcfEventLog>();
            }
            return ChangeLogBuilder.Differences(was?.Select(r => (r.TargetID, r.ProfileID)), now.Select(r => (r.TargetID, r.ProfileID)), (relation, added) =>
            {
                var text = $"profile {relation.ProfileID} at location {relation.TargetID} for {owner}";
                var log = added ? ChangeLogBuilder.Added(logInfo, EventLogDataTypes.Profile, relation.ProfileID, "Granted " + text)
                    : ChangeLogBuilder.Deleted(logInfo, EventLogDataTypes.Profile, relation.ProfileID, "Removed " + text);
                log.LocationDestID = relation.TargetID;
                return log;
            });
        }
    }
}
