using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// What profiles give employees. A profile granted at a location applies there and at every
    /// location below it, to the employee it is granted to or to the members of the group.
    /// Unless it reads the raw data, deactivated employees, groups and profiles give nothing.
    /// </summary>
    public class ProfileDb
    {
        private readonly DbConnection mDbConnection;
        private readonly bool mGotoRawData;

        public ProfileDb(DbConnection dbConnection, bool gotoRawData = false)
        {
            mDbConnection = dbConnection;
            mGotoRawData = gotoRawData;
        }

        /// <summary>
        /// Indexed by permission id (ProfilePermissions.ArraySize long): true where a profile the
        /// employee holds at the location allows it.
        /// </summary>
        public bool[] GetEmployeeCombinedPermissions(int employeeId, int locationId)
        {
            string active = mGotoRawData ? "" : " AND p.Deactivated = 0";
            var locations = "(x.LocationID = @location OR x.LocationID IN (SELECT Ancestor FROM LocationsClosure WHERE Descendant = @location))";
            var sql = "SELECT DISTINCT pp.Permission FROM ProfilesPermissions AS pp JOIN Profiles AS p ON p.ID = pp.ProfileID WHERE pp.ProfileID IN ("
                + $"SELECT x.ProfileID FROM EmployeeLocationProfiles AS x WHERE x.EmployeeID = @employee AND {locations}"
                + $" UNION SELECT x.ProfileID FROM GroupsLocationsProfiles AS x JOIN EmployeesGroups AS eg ON eg.GroupID = x.GroupID"
                + (mGotoRawData ? "" : " JOIN Groups AS g ON g.ID = x.GroupID AND g.Deactivated = 0")
                + $" WHERE eg.EmployeeID = @employee AND {locations})" + active
                + (mGotoRawData ? "" : " AND EXISTS (SELECT 1 FROM Employees AS e WHERE e.ID = @employee AND e.Deactivated = 0)");
            var permissions = new bool[ProfilePermissions.ArraySize];
            foreach (var permission in DbRows.Values<int>(mDbConnection, sql, "@employee", employeeId, "@location", locationId).Where(p => p >= 0 && p < permissions.Length))
            {
                permissions[permission] = true;
            }
            return permissions;
        }
    }

    /// <summary>
    /// Which profiles each profile may grant.
    /// </summary>
    public class ProfilesGrantingDb
    {
        private readonly DbConnection mDbConnection;

        public ProfilesGrantingDb(DbConnection connection)
        {
            mDbConnection = connection;
        }

        public List<WcfProfileGranting> GetProfilesGrantingList() =>
            DbRows.Query<WcfProfileGranting>(mDbConnection, "SELECT GrantingProfileID, TargetProfileID FROM ProfilesGranting ORDER BY GrantingProfileID, TargetProfileID");

        public List<WcfProfileGranting> GetProfilesGrantingForId(int profileId) =>
            DbRows.Query<WcfProfileGranting>(mDbConnection,
                "SELECT GrantingProfileID, TargetProfileID FROM ProfilesGranting WHERE GrantingProfileID = @id ORDER BY TargetProfileID", "@id", profileId);
    }
}
