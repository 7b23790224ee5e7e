/*
 * Replaces or revokes an employee's API token within the update flow of AbstractDbUpdater.
 * Validation checks that the employee exists and that the token's window makes sense. ReadStored
 * reads the current token as the previous state. Write deletes the old token and inserts the new
 * one. The change logs are then tagged with the employee.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Update;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.UpdateManagers
{
    /// <summary>
    /// Stores the API token issued to an employee in place of the one before; a token that
    /// expires no later than it was issued revokes the employee's token instead.
    /// </summary>
    public class EmployeeTokenUpdater : AbstractDbUpdater<WcfEmployeeToken>
    {
        public EmployeeTokenUpdater(WcfEmployeeToken update) : base(update, true)
        {
        }

        protected override EventLogDataTypes DataType => EventLogDataTypes.Employee;

        protected override int Id => mUpdate.EmployeeId;

        /// <summary>
        /// E.g. IssuedAt 100 with Expires 100 revokes the token. When no token was stored, the base
        /// then logs nothing.
        /// </summary>
        protected override bool IsDeleting => mUpdate.Expires <= mUpdate.IssuedAt;

        protected override IEnumerable<ValidationError> ValidateUpdate(LogInfo logInfo)
        {
            var errors = new List<ValidationError>(UpdateErrors.Missing(logInfo.DbConnection, mUpdate.EmployeeId, "Employees", new[] { mUpdate.EmployeeId }, "employee"));
            // A revoking token skips the window check, as its times are never stored.
            if (!IsDeleting && mUpdate.NotBefore >= mUpdate.Expires)
            {
                errors.Add(UpdateErrors.Error(mUpdate.EmployeeId, ValidationErrorTypes.OutOfRange, mUpdate.NotBefore.ToString(), "the token expires before it is valid"));
            }
            return errors;
        }

        protected override WcfEmployeeToken ReadStored(DbConnection dbConnection) => new EmployeeTokensDb(dbConnection).GetByEmployeeId(mUpdate.EmployeeId);

        protected override void Write(LogInfo logInfo)
        {
            // Deleting first leaves this writer with at most one token row per employee, whatever
            // was stored before.
            DbRows.Execute(logInfo.DbConnection, "DELETE FROM EmployeeTokens WHERE EmployeeID = @id", "@id", mUpdate.EmployeeId);
            if (!IsDeleting)
            {
                DbRows.InsertAll(logInfo.DbConnection, "EmployeeTokens", mUpdate);
            }
        }

        public override List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            var logs = base.LogChanges(logInfo);
            logs.ForEach(l => l.AffectedEmployeeId = mUpdate.EmployeeId);
            return logs;
        }

        protected override string Describe(WcfEmployeeToken state) =>
            $"API token of employee {state.EmployeeId} issued {Time(state.IssuedAt)} valid from {Time(state.NotBefore)} until {Time(state.Expires)}";

        /// <summary>
        /// Shows unix seconds as a UTC time in the sortable "u" format.
        /// </summary>
        private static string Time(long unixSeconds) => DateTimeOffset.FromUnixTimeSeconds(unixSeconds).UtcDateTime.ToString("u");
    }
}
