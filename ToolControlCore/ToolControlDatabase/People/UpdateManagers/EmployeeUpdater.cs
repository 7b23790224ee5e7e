/*
 * Carries an employee update through AbstractDbUpdater. Validation checks the employee and, with
 * mCheckDatabase, the rows it refers to and that the customer id is unique. ReadStored reads the
 * stored employee through WcfEmployeeUpdateGetter and trims it to the parts the update carries.
 * Write inserts or updates the Employees row, then rewrites badges, access, groups and profiles
 * under the final id. LogChanges and FurtherChangeLogs turn the two states into event logs, all
 * tagged with the employee.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Data.Common;
using System.Linq;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Getters;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.UpdateManagers
{
    /// <summary>
    /// Adds or changes an employee with its badges and, where the update has them, its access,
    /// groups and location profiles (a null part stays as stored). The access's PwHash is the
    /// password's hash with SaltedHasher.PasswordSalt, or (from the service's own password change)
    /// the new password itself; either is stored salted again with a salt of the employee's own,
    /// and taken out of the update once stored. A null PwHash keeps the stored password, an empty
    /// one removes it. A deactivated employee loses its API token. Null numbers and times travel
    /// as typed nulls (SqlTypes).
    /// </summary>
    public class EmployeeUpdater : AbstractDbUpdater<WcfEmployeeUpdate>
    {
        private readonly bool mIsNew;

        /// <summary>
        /// The update's PwHash, kept here once it is taken out of the update (a retried
        /// transaction writes it again).
        /// </summary>
        private readonly string mPassword;

        public EmployeeUpdater(WcfEmployeeUpdate update, bool checkDatabase) : base(update, checkDatabase)
        {
            // An employee id of zero or less marks a new employee. A null update or null employee
            // counts as not new, and validation refuses both.
            mIsNew = update?.Employee != null && update.Employee.Id <= 0;
            mPassword = update?.EmployeeAccess?.PwHash;
        }

        protected override EventLogDataTypes DataType => EventLogDataTypes.Employee;

        protected override int Id => mUpdate.Employee.Id;

        protected override IEnumerable<ValidationError> ValidateUpdate(LogInfo logInfo)
        {
            var employee = mUpdate.Employee;
            if (employee == null)
            {
                yield return UpdateErrors.Error(-1, ValidationErrorTypes.Required, null, "no employee");
                yield break;
            }
            if (employee.TemporaryBadge != null && string.IsNullOrWhiteSpace(employee.TemporaryBadge.Badge))
            {
                yield return UpdateErrors.Error(employee.Id, ValidationErrorTypes.Required, null, "a temporary badge needs a badge number");
            }
            if (!mCheckDatabase)
            {
                yield break;
            }
            var connection = logInfo.DbConnection;
            // A new employee has no id to look up, so the empty list checks nothing. Null group or
            // profile lists are passed on as they are, and profiles are looked up with the
            // condition Deactivated = 0.
            foreach (var error in UpdateErrors.Missing(connection, employee.Id, "Employees", mIsNew ? new int[0] : new[] { employee.Id }, "employee")
                .Concat(UpdateErrors.Missing(connection, employee.Id, "Locations", new[] { employee.HomeLocationId }, "home location"))
                .Concat(UpdateErrors.Missing(connection, employee.Id, "Groups", mUpdate.Groups, "group"))
                .Concat(UpdateErrors.Missing(connection, employee.Id, "Locations", mUpdate.LocationProfiles?.Select(p => p.TargetID), "location"))
                .Concat(UpdateErrors.Missing(connection, employee.Id, "Profiles", mUpdate.LocationProfiles?.Select(p => p.ProfileID), "profile", "Deactivated = 0")))
            {
                yield return error;
            }
            // Excluding the employee's own id lets an unchanged customer id pass on an update.
            if (!string.IsNullOrWhiteSpace(employee.CustomerId) && UpdateErrors.Any(connection,
                    "SELECT COUNT(*) FROM Employees WHERE CustomerID = @customerId AND ID <> @id", "@customerId", employee.CustomerId, "@id", employee.Id))
            {
                yield return UpdateErrors.Error(employee.Id, ValidationErrorTypes.IdCardConflict, employee.CustomerId, "customer id already in use");
            }
        }

        protected override WcfEmployeeUpdate ReadStored(DbConnection dbConnection)
        {
            var stored = mIsNew ? null : new WcfEmployeeUpdateGetter(dbConnection).GetByPrimaryKey(Id);
            if (stored != null)
            {
                // Parts the update leaves null are dropped from the stored state too, so Describe
                // compares like with like. When the update brings access but none is stored, an
                // empty access stands in, so the previous state still reads with its
                // forcePwChange.
                stored.EmployeeAccess = mUpdate.EmployeeAccess == null ? null : stored.EmployeeAccess ?? new WcfEmployeeAccess { EmployeeId = Id };
                stored.Groups = mUpdate.Groups == null ? null : stored.Groups;
                stored.LocationProfiles = mUpdate.LocationProfiles == null ? null : stored.LocationProfiles;
            }
            return stored;
        }

        protected override void Write(LogInfo logInfo)
        {
            var connection = logInfo.DbConnection;
            var employee = mUpdate.Employee;
            var values = new object[]
            {
                "@id", employee.Id, "@customerId", employee.CustomerId, "@userName", employee.UserName, "@title", employee.Title,
                "@firstName", employee.FirstName, "@middleInitial", employee.MiddleInitial, "@lastName", employee.LastName, "@email", employee.Email,
                "@cellPhone", employee.CellPhone, "@carrier", (object)employee.Carrier ?? SqlInt32.Null, "@deactivated", employee.Deactivated,
                "@home", employee.HomeLocationId, "@language", employee.Language, "@imageUpdated", (object)employee.ImageUpdated ?? SqlDateTime.Null,
            };
            if (mIsNew)
            {
                // The id from SCOPE_IDENTITY is written into the update's employee. From then on,
                // Id, the badge and relation rows and the change logs all use it.
                employee.Id = Convert.ToInt32(DbRows.Scalar(connection, "INSERT INTO Employees (CustomerID, UserName, Title, FirstName, MiddleInitial, LastName, Email,"
                    + " CellPhone, Carrier, Deactivated, HomeLocationID, Language, ImageUpdated) VALUES (@customerId, @userName, @title, @firstName, @middleInitial,"
                    + " @lastName, @email, @cellPhone, @carrier, @deactivated, @home, @language, @imageUpdated); SELECT CAST(SCOPE_IDENTITY() AS INT)", values));
            }
            else
            {
                DbRows.Execute(connection, "UPDATE Employees SET CustomerID = @customerId, UserName = @userName, Title = @title, FirstName = @firstName,"
                    + " MiddleInitial = @middleInitial, LastName = @lastName, Email = @email, CellPhone = @cellPhone, Carrier = @carrier, Deactivated = @deactivated,"
                    + " HomeLocationID = @home, Language = @language, ImageUpdated = @imageUpdated WHERE ID = @id", values);
            }
            int id = employee.Id;

            // Badges are always rewritten. A null or blank Badge, or a null TemporaryBadge, leaves
            // the employee without that badge.
            DbRows.Execute(connection, "DELETE FROM Badges WHERE EmployeeID = @id", "@id", id);
            if (!string.IsNullOrWhiteSpace(employee.Badge))
            {
                DbRows.Execute(connection, "INSERT INTO Badges (EmployeeID, Badge, Temporary, EndTime) VALUES (@id, @badge, 0, NULL)", "@id", id, "@badge", employee.Badge);
            }
            if (employee.TemporaryBadge != null)
            {
                employee.TemporaryBadge.EmployeeId = id;
                DbRows.Execute(connection, "INSERT INTO Badges (EmployeeID, Badge, Temporary, EndTime) VALUES (@id, @badge, 1, @end)",
                    "@id", id, "@badge", employee.TemporaryBadge.Badge, "@end", employee.TemporaryBadge.EndTime);
            }

            if (mUpdate.EmployeeAccess != null)
            {
                WriteAccess(connection, id, mUpdate.EmployeeAccess);
            }
            if (mUpdate.Groups != null)
            {
                DbRows.Execute(connection, "DELETE FROM EmployeesGroups WHERE EmployeeID = @id", "@id", id);
                // Duplicates in the update are written once, e.g. groups 5, 2, 5 insert rows for 5
                // and 2 only.
                foreach (var group in mUpdate.Groups.Distinct())
                {
                    DbRows.Execute(connection, "INSERT INTO EmployeesGroups (EmployeeID, GroupID) VALUES (@id, @group)", "@id", id, "@group", group);
                }
            }
            if (mUpdate.LocationProfiles != null)
            {
                DbRows.Execute(connection, "DELETE FROM EmployeeLocationProfiles WHERE EmployeeID = @id", "@id", id);
                // Pairs are deduplicated by location and profile together, so the same profile at
                // two locations keeps both rows.
                foreach (var relation in mUpdate.LocationProfiles.Select(r => (r.TargetID, r.ProfileID)).Distinct())
                {
                    DbRows.Execute(connection, "INSERT INTO EmployeeLocationProfiles (EmployeeID, LocationID, ProfileID) VALUES (@id, @location, @profile)",
                        "@id", id, "@location", relation.TargetID, "@profile", relation.ProfileID);
                }
            }
            // Deactivating removes any API token the employee holds, and nothing here restores it
            // on reactivation.
            if (employee.Deactivated)
            {
                DbRows.Execute(connection, "DELETE FROM EmployeeTokens WHERE EmployeeID = @id", "@id", id);
            }
        }

        private void WriteAccess(DbConnection connection, int id, WcfEmployeeAccess access)
        {
            access.EmployeeId = id;
            string hash = null, salt = null;
            // With no new password, the stored hash and salt are written back unchanged. When no
            // access row exists yet, both come back null.
            if (mPassword == null)
            {
                (hash, salt) = DbRows.Query(connection, "SELECT PwHash, PwSalt FROM EmployeeAccess WHERE EmployeeID = @id",
                    r => (r["PwHash"] as string, r["PwSalt"] as string), "@id", id).FirstOrDefault();
            }
            else if (mPassword.Length > 0)
            {
                // A plain password is first brought to the client's hash form. A fresh salt is
                // drawn on every write, so the stored hash differs even when the same password is
                // set again.
                var clientHash = SaltedHasher.IsHash(mPassword) ? mPassword : SaltedHasher.GetHash(mPassword, SaltedHasher.PasswordSalt);
                salt = SaltedHasher.NewSalt();
                hash = SaltedHasher.GetHash(clientHash, salt);
            }
            access.PwHash = null;
            var values = new object[] { "@id", id, "@hash", hash, "@salt", salt, "@force", access.ForcePwChange };
            // Updates first and inserts only when no row matched, so an employee gets an access
            // row the first time access arrives.
            if (DbRows.Execute(connection, "UPDATE EmployeeAccess SET PwHash = @hash, PwSalt = @salt, ForcePwChange = @force WHERE EmployeeID = @id", values) == 0)
            {
                DbRows.Execute(connection, "INSERT INTO EmployeeAccess (EmployeeID, PwHash, PwSalt, ForcePwChange) VALUES (@id, @hash, @salt, @force)", values);
            }
        }

        public override List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            var logs = base.LogChanges(logInfo);
            // Also covers the further logs, since the base appends them before returning, so group
            // and profile logs name the employee too.
            logs.ForEach(l => l.AffectedEmployeeId = Id);
            return logs;
        }

        protected override IEnumerable<WcfEventLog> FurtherChangeLogs(LogInfo logInfo)
        {
            // Group logs are made only when the update carries groups. Each is a Personnel log
            // keyed by the group's id, with GroupID set, and worded from the employee's side.
            var groups = mUpdate.Groups == null ? Enumerable.Empty<WcfEventLog>() : ChangeLogBuilder.Differences(Previous?.Groups, mUpdate.Groups, (group, added) =>
            {
                var log = added ? ChangeLogBuilder.Added(logInfo, EventLogDataTypes.Personnel, group, $"Employee {Id} joined group {group}")
                    : ChangeLogBuilder.Deleted(logInfo, EventLogDataTypes.Personnel, group, $"Employee {Id} left group {group}");
                log.GroupID = group;
                return log;
            });
            return groups.Concat(ProfileLogs.Differences(logInfo, $"employee {Id}", Previous?.LocationProfiles, mUpdate.LocationProfiles));
        }

        protected override string Describe(WcfEmployeeUpdate state)
        {
            var e = state.Employee;
            if (e == null)
            {
                return "(no employee)";
            }
            var text = $"Employee {e.Id} '{e.DisplayName}' customerId={e.CustomerId} userName={e.UserName} badge={e.Badge}"
                + (e.TemporaryBadge == null ? "" : $" temporaryBadge={e.TemporaryBadge.Badge} until {e.TemporaryBadge.EndTime:u}")
                + $" email={e.Email} cellPhone={e.CellPhone} carrier={e.Carrier} home={e.HomeLocationId} language={e.Language}"
                + $" imageUpdated={e.ImageUpdated:u} deactivated={e.Deactivated}";
            if (state.EmployeeAccess != null)
            {
                text += $" forcePwChange={state.EmployeeAccess.ForcePwChange}";
                // Only the update itself can say the password changed. Any new or emptied password
                // therefore makes the update's text differ from the stored text and yields a
                // changed log.
                if (ReferenceEquals(state, mUpdate) && mPassword != null)
                {
                    text += " password changed";
                }
            }
            if (state.Groups != null)
            {
                // Deduplicated and sorted so that order and repeats in the update do not count as
                // a change: update groups 5, 2, 5 and stored groups 2, 5 both read groups=[2,5].
                text += $" groups=[{string.Join(",", state.Groups.Distinct().OrderBy(g => g))}]";
            }
            if (state.LocationProfiles != null)
            {
                text += $" profiles=[{ProfileLogs.Text(state.LocationProfiles)}]";
            }
            return text;
        }
    }
}
