/*
 * Reads profiles. WcfProfileGetter maps each row, sets Delete from Deactivated and, after the
 * reader closes, fills in its permission list. WcfProfileWithGrantablesGetter reuses the same
 * select, reader and permission fill, keeps to active profiles, and adds the profiles each may
 * grant from ProfilesGrantingDb.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlDatabase.Update;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Getters
{
    /// <summary>
    /// Profiles with every listed permission (allowed or not) and any other they allow; a deleted
    /// (deactivated) profile reads with Delete set.
    /// </summary>
    public class WcfProfileGetter : ConditionalGetter<WcfProfile>
    {
        internal const string Select = "SELECT ID, Name, Protected, Deactivated FROM Profiles";

        public WcfProfileGetter(DbConnection connection, string condition = null, string orderBy = null) : base(connection, condition, orderBy)
        {
        }

        protected override string SelectSql => Select;

        protected override WcfProfile Read(DbDataReader reader) => ReadProfile(reader);

        /// <summary>
        /// This condition is joined by AND with any condition the constructor received.
        /// </summary>
        public List<WcfProfile> FilterByActive() => Where("Deactivated = 0");

        protected override List<WcfProfile> Complete(List<WcfProfile> items)
        {
            items.ForEach(p => FillPermissions(mDbConnection, p));
            return items;
        }

        internal static WcfProfile ReadProfile(DbDataReader reader)
        {
            var profile = DbRows.Map<WcfProfile>(reader);
            profile.Delete = (bool)reader["Deactivated"];
            return profile;
        }

        internal static void FillPermissions(DbConnection connection, WcfProfile profile)
        {
            var allowed = new HashSet<int>(DbRows.Values<int>(connection, "SELECT Permission FROM ProfilesPermissions WHERE ProfileID = @id", "@id", profile.Id));
            // Listed permissions come first, in their own order, then any other allowed one in
            // ascending order, with none repeated. E.g. Listed 3, 1 and allowed 1, 7 give 3 (not
            // allowed), 1 (allowed), 7 (allowed).
            profile.Permissions = ProfilePermissions.Listed.Union(allowed.OrderBy(p => p))
                .Select(p => new WcfPermission((Permissions)p, allowed.Contains(p))).ToArray();
        }
    }

    /// <summary>
    /// The active profiles with the profiles each may grant.
    /// </summary>
    public class WcfProfileWithGrantablesGetter : ConditionalGetter<WcfProfileWithGrantables>
    {
        /// <summary>
        /// Deactivated = 0 always applies. A caller's condition is parenthesised after it, so an OR
        /// inside that condition cannot widen the rows.
        /// </summary>
        public WcfProfileWithGrantablesGetter(DbConnection connection, string condition = null, string orderBy = null)
            : base(connection, condition == null ? "Deactivated = 0" : $"Deactivated = 0 AND ({condition})", orderBy)
        {
        }

        protected override string SelectSql => WcfProfileGetter.Select;

        protected override WcfProfileWithGrantables Read(DbDataReader reader) => new WcfProfileWithGrantables { Profile = WcfProfileGetter.ReadProfile(reader) };

        protected override List<WcfProfileWithGrantables> Complete(List<WcfProfileWithGrantables> items)
        {
            // One ProfilesGrantingDb on the same connection serves every profile of the page.
            var granting = new ProfilesGrantingDb(mDbConnection);
            foreach (var item in items)
            {
                WcfProfileGetter.FillPermissions(mDbConnection, item.Profile);
                item.GrantableProfiles = granting.GetProfilesGrantingForId(item.Profile.Id);
            }
            return items;
        }
    }
}
