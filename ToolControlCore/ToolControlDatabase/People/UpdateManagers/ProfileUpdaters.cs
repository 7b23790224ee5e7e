/*
 * Two updaters for profiles. ProfileUpdater validates and writes a profile row: a delete sets
 * Deactivated and removes the profile's employee, group and granting links; otherwise it inserts
 * or updates the row and replaces its allowed permissions when the update lists permissions.
 * ProfilesGrantingUpdater replaces the whole set of profiles one profile grants, deleting its
 * granting rows and inserting one per distinct target. Each builds its previous state in
 * ReadStored and renders states through Describe.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.UpdateManagers
{
    /// <summary>
    /// Adds, changes or deletes a profile. The allowed permissions replace the stored ones unless
    /// the update has none (null). A deleted profile is kept deactivated (event logs name it) and
    /// is taken from every employee, group and granting list. Protected profiles are changed only
    /// by the service itself, which applies them without validating.
    /// </summary>
    public class ProfileUpdater : AbstractDbUpdater<WcfProfile>
    {
        /// <summary>
        /// Fixed at construction: true for a non-null update with Id zero or less.
        /// </summary>
        private readonly bool mIsNew;

        public ProfileUpdater(WcfProfile update, bool checkDatabase) : base(update, checkDatabase)
        {
            mIsNew = update != null && update.Id <= 0;
        }

        protected override EventLogDataTypes DataType => EventLogDataTypes.Profile;

        protected override int Id => mUpdate.Id;

        protected override bool IsDeleting => mUpdate.Delete;

        protected override IEnumerable<ValidationError> ValidateUpdate(LogInfo logInfo)
        {
            var errors = new List<ValidationError>();
            // No name is needed when deleting, since Write then only uses the id.
            if (string.IsNullOrWhiteSpace(mUpdate.Name) && !mUpdate.Delete)
            {
                errors.Add(UpdateErrors.Error(mUpdate.Id, ValidationErrorTypes.Required, null, "a profile needs a name"));
            }
            // A profile with no row yet cannot be created protected or deleted.
            if (mIsNew && (mUpdate.Protected || mUpdate.Delete))
            {
                errors.Add(UpdateErrors.Error(mUpdate.Id, ValidationErrorTypes.NotApplicable, mUpdate.Name, "a new profile cannot be protected or deleted"));
            }
            // && binds tighter than ||: database checks are skipped when disabled, or when a new
            // profile already failed; an existing profile goes on to them even with errors, so a
            // nameless update still learns whether the profile exists.
            if (!mCheckDatabase || mIsNew && errors.Count > 0)
            {
                return errors;
            }
            var connection = logInfo.DbConnection;
            if (!mIsNew)
            {
                var stored = new WcfProfileGetter(connection).GetByPrimaryKey(mUpdate.Id);
                // A stored profile whose Delete flag is set counts as not found, so it cannot be
                // changed or deleted again.
                if (stored == null || stored.Delete)
                {
                    errors.Add(UpdateErrors.Error(mUpdate.Id, ValidationErrorTypes.NotApplicable, mUpdate.Id.ToString(), $"profile {mUpdate.Id} not found"));
                }
                else if (stored.Protected || mUpdate.Protected)
                {
                    // Refused whether the stored row or the update is protected, and for deletes
                    // as well as changes.
                    errors.Add(UpdateErrors.Error(mUpdate.Id, ValidationErrorTypes.NotApplicable, stored.Name, "a protected profile cannot be changed"));
                }
            }
            // Deletes skip the uniqueness check; the own id is excluded, so keeping the current
            // name passes, and only active profiles count.
            if (!mUpdate.Delete && UpdateErrors.Any(connection, "SELECT COUNT(*) FROM Profiles WHERE Name = @name AND ID <> @id AND Deactivated = 0",
                    "@name", mUpdate.Name, "@id", mUpdate.Id))
            {
                errors.Add(UpdateErrors.Error(mUpdate.Id, ValidationErrorTypes.Conflict, mUpdate.Name, "profile name already in use"));
            }
            return errors;
        }

        protected override WcfProfile ReadStored(DbConnection dbConnection)
        {
            // Null permissions in the update mean they are not replaced, so they are dropped from
            // the stored state too and Describe leaves them out.
            var stored = mIsNew ? null : new WcfProfileGetter(dbConnection).GetByPrimaryKey(mUpdate.Id);
            if (stored != null && mUpdate.Permissions == null)
            {
                stored.Permissions = null;
            }
            return stored;
        }

        protected override void Write(LogInfo logInfo)
        {
            var connection = logInfo.DbConnection;
            if (mUpdate.Delete)
            {
                // Soft delete: the row stays, flagged, while the employee and group location links
                // naming the profile are deleted.
                DbRows.Execute(connection, "UPDATE Profiles SET Deactivated = 1 WHERE ID = @id", "@id", mUpdate.Id);
                foreach (var table in new[] { "EmployeeLocationProfiles", "GroupsLocationsProfiles" })
                {
                    DbRows.Execute(connection, $"DELETE FROM {table} WHERE ProfileID = @id", "@id", mUpdate.Id);
                }
                // Granting rows go in both directions: those where the profile grants others and
                // those where others grant it.
                DbRows.Execute(connection, "DELETE FROM ProfilesGranting WHERE GrantingProfileID = @id OR TargetProfileID = @id", "@id", mUpdate.Id);
                // Returns before the name, protection and permission writes, so an update flagged
                // Delete changes nothing else.
                return;
            }
            // One parameter list serves both the insert and the update; the insert's SQL does not
            // use @id.
            var values = new object[] { "@id", mUpdate.Id, "@name", mUpdate.Name, "@protected", mUpdate.Protected };
            if (mIsNew)
            {
                // The insert and SCOPE_IDENTITY run in one batch, returning the identity created
                // in this scope; it is stored in mUpdate.Id so the permission rows below and Id
                // use the new row.
                mUpdate.Id = System.Convert.ToInt32(DbRows.Scalar(connection,
                    "INSERT INTO Profiles (Name, Protected, Deactivated) VALUES (@name, @protected, 0); SELECT CAST(SCOPE_IDENTITY() AS INT)", values));
            }
            else
            {
                DbRows.Execute(connection, "UPDATE Profiles SET Name = @name, Protected = @protected WHERE ID = @id", values);
            }
            if (mUpdate.Permissions != null)
            {
                // Replaces the permissions: only entries with Allowed set are stored, one row per
                // distinct task. Example: task 4 allowed twice and task 6 denied insert only 4.
                DbRows.Execute(connection, "DELETE FROM ProfilesPermissions WHERE ProfileID = @id", "@id", mUpdate.Id);
                foreach (var permission in mUpdate.Permissions.Where(p => p.Allowed).Select(p => (int)p.Task).Distinct())
                {
                    DbRows.Execute(connection, "INSERT INTO ProfilesPermissions (ProfileID, Permission) VALUES (@id, @permission)", "@id", mUpdate.Id, "@permission", permission);
                }
            }
        }

        /// <summary>
        /// Lists the allowed tasks as sorted distinct numbers, as Write stores them, so stored and
        /// updated text match for the same set.
        /// </summary>
        protected override string Describe(WcfProfile state) =>
            $"Profile {state.Id} '{state.Name}' protected={state.Protected}"
            + (state.Permissions == null ? "" : $" allowed=[{string.Join(",", state.Permissions.Where(p => p.Allowed).Select(p => (int)p.Task).Distinct().OrderBy(p => p))}]");
    }

    /// <summary>
    /// Replaces the profiles a profile may grant.
    /// </summary>
    public class ProfilesGrantingUpdater : AbstractDbUpdater<WcfProfilesGrantingUpdate>
    {
        public ProfilesGrantingUpdater(WcfProfilesGrantingUpdate update, bool checkDatabase) : base(update, checkDatabase)
        {
        }

        protected override EventLogDataTypes DataType => EventLogDataTypes.Profile;

        protected override int Id => mUpdate.ProfileId;

        /// <summary>
        /// Distinct target ids, or none when the list is null, so a null list clears every grant in
        /// Write.
        /// </summary>
        private IEnumerable<int> Targets => mUpdate.ProfilesGranted?.Select(p => p.TargetProfileId).Distinct() ?? Enumerable.Empty<int>();

        protected override IEnumerable<ValidationError> ValidateUpdate(LogInfo logInfo)
        {
            var errors = new List<ValidationError>();
            // Grants belong to a stored profile, so an id of zero or less is refused.
            if (mUpdate.ProfileId <= 0)
            {
                errors.Add(UpdateErrors.Error(mUpdate.ProfileId, ValidationErrorTypes.Required, null, "the granting profile is not stored"));
            }
            if (mCheckDatabase)
            {
                // The granting profile and each positive target must name an active profile; ids
                // of zero or less are filtered out, so a bad granting id is reported only by the
                // check above.
                errors.AddRange(UpdateErrors.Missing(logInfo.DbConnection, mUpdate.ProfileId, "Profiles", Targets.Concat(new[] { mUpdate.ProfileId }).Where(id => id > 0),
                    "profile", "Deactivated = 0"));
            }
            return errors;
        }

        /// <summary>
        /// The previous state is always built, even for an unknown profile, from the granting rows
        /// the database now holds for the id.
        /// </summary>
        protected override WcfProfilesGrantingUpdate ReadStored(DbConnection dbConnection) => new WcfProfilesGrantingUpdate
        {
            ProfileId = mUpdate.ProfileId,
            ProfilesGranted = new ProfilesGrantingDb(dbConnection).GetProfilesGrantingForId(mUpdate.ProfileId).ToArray(),
        };

        protected override void Write(LogInfo logInfo)
        {
            var connection = logInfo.DbConnection;
            // Full replacement of the rows where this profile grants; rows where it is the target
            // are kept.
            DbRows.Execute(connection, "DELETE FROM ProfilesGranting WHERE GrantingProfileID = @id", "@id", mUpdate.ProfileId);
            foreach (var target in Targets)
            {
                DbRows.Execute(connection, "INSERT INTO ProfilesGranting (GrantingProfileID, TargetProfileID) VALUES (@id, @target)", "@id", mUpdate.ProfileId, "@target", target);
            }
        }

        /// <summary>
        /// Targets are sorted and deduplicated so equal sets give the same text; a null list prints
        /// [].
        /// </summary>
        protected override string Describe(WcfProfilesGrantingUpdate state) =>
            $"Profile {state.ProfileId} grants [{string.Join(",", state.ProfilesGranted?.Select(p => p.TargetProfileId).Distinct().OrderBy(p => p) ?? Enumerable.Empty<int>())}]";
    }
}
