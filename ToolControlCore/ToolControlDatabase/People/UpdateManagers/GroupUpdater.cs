/*
 * Saves a group row from a WcfGroupUpdate and, when the update carries them, replaces the group's
 * employee memberships and location-profile pairs. ValidateUpdate checks the name and, with
 * database checks on, that every referenced group, location, employee and active profile exists
 * and that no other active group has the name. ReadStored loads the stored group and nulls the
 * member and profile lists the update omits, so Describe and the change logs only cover the parts
 * being replaced. Write stores the Groups row first, so a new group has its id before the link
 * rows that use it are written.
 */
using System.Collections.Generic;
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
    /// Adds or changes a group and, where the update has them, its members and location profiles.
    /// </summary>
    public class GroupUpdater : AbstractDbUpdater<WcfGroupUpdate>
    {
        /// <summary>
        /// True when the update has a group whose Id is zero or less, meaning it has no stored row
        /// yet; fixed at construction, so it stays true after Write assigns the new id.
        /// </summary>
        private readonly bool mIsNew;

        public GroupUpdater(WcfGroupUpdate update, bool checkDatabase) : base(update, checkDatabase)
        {
            mIsNew = update?.Group != null && update.Group.Id <= 0;
        }

        protected override EventLogDataTypes DataType => EventLogDataTypes.Personnel;

        protected override int Id => mUpdate.Group.Id;

        protected override IEnumerable<ValidationError> ValidateUpdate(LogInfo logInfo)
        {
            var group = mUpdate.Group;
            if (group == null)
            {
                // Returns at once, because every later check reads group fields.
                return new[] { UpdateErrors.Error(-1, ValidationErrorTypes.Required, null, "no group") };
            }
            var errors = new List<ValidationError>();
            if (string.IsNullOrWhiteSpace(group.Name))
            {
                errors.Add(UpdateErrors.Error(group.Id, ValidationErrorTypes.Required, null, "a group needs a name"));
            }
            // Without database checks only the name rule applies.
            if (!mCheckDatabase)
            {
                return errors;
            }
            var connection = logInfo.DbConnection;
            // For a new group the Groups lookup gets no ids and reports nothing, while an existing
            // group must still have its row. A null Employees or LocationProfiles list yields no
            // ids and so no errors. Example: relations with targets 5 and 5 and profile 9 give one
            // Locations query for 5 and one Profiles query for 9 that also requires the profile to
            // be active.
            errors.AddRange(UpdateErrors.Missing(connection, group.Id, "Groups", mIsNew ? new int[0] : new[] { group.Id }, "group")
                .Concat(UpdateErrors.Missing(connection, group.Id, "Locations", new[] { group.HomeLocationId }, "home location"))
                .Concat(UpdateErrors.Missing(connection, group.Id, "Employees", mUpdate.Employees, "employee"))
                .Concat(UpdateErrors.Missing(connection, group.Id, "Locations", mUpdate.LocationProfiles?.Select(p => p.TargetID), "location"))
                .Concat(UpdateErrors.Missing(connection, group.Id, "Profiles", mUpdate.LocationProfiles?.Select(p => p.ProfileID), "profile", "Deactivated = 0")));
            // The group's own id is excluded, so keeping the current name is no conflict; only
            // active groups count.
            if (!string.IsNullOrWhiteSpace(group.Name) && UpdateErrors.Any(connection,
                    "SELECT COUNT(*) FROM Groups WHERE Name = @name AND ID <> @id AND Deactivated = 0", "@name", group.Name, "@id", group.Id))
            {
                errors.Add(UpdateErrors.Error(group.Id, ValidationErrorTypes.Conflict, group.Name, "group name already in use"));
            }
            return errors;
        }

        protected override WcfGroupUpdate ReadStored(DbConnection dbConnection)
        {
            // A new group has nothing stored, so the previous state is null.
            var stored = mIsNew ? null : new WcfGroupUpdateGetter(dbConnection).GetByPrimaryKey(Id);
            if (stored != null)
            {
                // A list the update leaves out is not replaced by Write, so it is hidden here too
                // and stays out of the stored description.
                stored.Employees = mUpdate.Employees == null ? null : stored.Employees;
                stored.LocationProfiles = mUpdate.LocationProfiles == null ? null : stored.LocationProfiles;
            }
            return stored;
        }

        protected override void Write(LogInfo logInfo)
        {
            var connection = logInfo.DbConnection;
            var group = mUpdate.Group;
            if (mIsNew)
            {
                // Insert returns the generated key, which is written back into the group so the
                // link rows below and the Id used in logs refer to the new row.
                group.Id = DbRows.Insert(connection, "Groups", group, nameof(WcfGroup.Id));
            }
            else
            {
                DbRows.Update(connection, "Groups", group, nameof(WcfGroup.Id));
            }
            if (mUpdate.Employees != null)
            {
                // Memberships are replaced wholesale: every row for the group is deleted and the
                // given list reinserted, so an empty list clears all members. Distinct avoids
                // duplicate pairs, e.g. employees 3, 3, 7 insert 3 and 7.
                DbRows.Execute(connection, "DELETE FROM EmployeesGroups WHERE GroupID = @id", "@id", group.Id);
                foreach (var employee in mUpdate.Employees.Distinct())
                {
                    DbRows.Execute(connection, "INSERT INTO EmployeesGroups (EmployeeID, GroupID) VALUES (@employee, @id)", "@employee", employee, "@id", group.Id);
                }
            }
            if (mUpdate.LocationProfiles != null)
            {
                // Same replace pattern, deduplicated on the (location, profile) pair, so two
                // relations with target 4 and profile 2 give one row.
                DbRows.Execute(connection, "DELETE FROM GroupsLocationsProfiles WHERE GroupID = @id", "@id", group.Id);
                foreach (var relation in mUpdate.LocationProfiles.Select(r => (r.TargetID, r.ProfileID)).Distinct())
                {
                    DbRows.Execute(connection, "INSERT INTO GroupsLocationsProfiles (GroupID, LocationID, ProfileID) VALUES (@id, @location, @profile)",
                        "@id", group.Id, "@location", relation.TargetID, "@profile", relation.ProfileID);
                }
            }
        }

        public override List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            var logs = base.LogChanges(logInfo);
            // Each log the base returns is tagged with the group's id.
            logs.ForEach(l => l.GroupID = Id);
            return logs;
        }

        protected override IEnumerable<WcfEventLog> FurtherChangeLogs(LogInfo logInfo)
        {
            // Membership logs are built only when the update replaces the members; the callback
            // turns each added or removed employee into a log that also names that employee as
            // affected.
            var members = mUpdate.Employees == null ? Enumerable.Empty<WcfEventLog>() : ChangeLogBuilder.Differences(Previous?.Employees, mUpdate.Employees, (employee, added) =>
            {
                var log = added ? ChangeLogBuilder.Added(logInfo, EventLogDataTypes.Employee, employee, $"Employee {employee} joined group {Id}")
                    : ChangeLogBuilder.Deleted(logInfo, EventLogDataTypes.Employee, employee, $"Employee {employee} left group {Id}");
                log.AffectedEmployeeId = employee;
                return log;
            });
            // Profile relation logs come from ProfileLogs.Differences, which returns nothing when
            // the update's list is null.
            return members.Concat(ProfileLogs.Differences(logInfo, $"group {Id}", Previous?.LocationProfiles, mUpdate.LocationProfiles));
        }

        protected override string Describe(WcfGroupUpdate state)
        {
            var g = state.Group;
            if (g == null)
            {
                return "(no group)";
            }
            // Members are deduplicated and sorted so the same set always gives the same text, e.g.
            // 7, 3, 7 prints employees=[3,7].
            return $"Group {g.Id} '{g.Name}' home={g.HomeLocationId} deactivated={g.Deactivated}"
                + (state.Employees == null ? "" : $" employees=[{string.Join(",", state.Employees.Distinct().OrderBy(e => e))}]")
                + (state.LocationProfiles == null ? "" : $" profiles=[{ProfileLogs.Text(state.LocationProfiles)}]");
        }
    }
}
