/*
 * Holds the rows that link employees to groups and hand profiles to employees or groups at a
 * location, plus readers that load each of those tables whole, sorted, over a connection given at
 * construction. ProfileDb.GetEmployeeCombinedPermissions reads the same EmployeeLocationProfiles,
 * GroupsLocationsProfiles and EmployeesGroups tables to combine an employee's permissions.
 * EmployeesGroupsDb can also list the e-mail addresses of a group's active members.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Runtime.Serialization;

namespace ToolControlDatabase.DataObjects
{
    /// <summary>
    /// An employee's membership of a group.
    /// </summary>
    [Serializable]
    [DataContract]
    public class EmployeeGroup
    {
        [DataMember] public int EmployeeId { get; set; }
        [DataMember] public int GroupId { get; set; }
    }

    /// <summary>
    /// A profile granted to an employee at a location (and the locations below it).
    /// </summary>
    [Serializable]
    [DataContract]
    public class EmployeeLocationProfile
    {
        [DataMember] public int EmployeeId { get; set; }
        [DataMember] public int LocationId { get; set; }
        [DataMember] public int ProfileId { get; set; }
    }

    /// <summary>
    /// A profile granted to a group's members at a location (and the locations below it).
    /// </summary>
    [Serializable]
    [DataContract]
    public class GroupLocationProfile
    {
        /// <summary>
        /// The profile reaches an employee only through an EmployeesGroups row that puts the
        /// employee in this group.
        /// </summary>
        [DataMember] public int GroupId { get; set; }
        [DataMember] public int LocationId { get; set; }
        [DataMember] public int ProfileId { get; set; }
    }
}

namespace ToolControlDatabase.Update
{
    using ToolControlDatabase.DataObjects;

    public class EmployeesGroupsDb
    {
        /// <summary>
        /// The class neither opens nor disposes this connection.
        /// </summary>
        private readonly DbConnection mDbConnection;

        public EmployeesGroupsDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// No Deactivated filter here, so memberships of deactivated employees are listed too;
        /// sorting by group first keeps each group's members together.
        /// </summary>
        public List<EmployeeGroup> GetListOfAll() =>
            DbRows.Query<EmployeeGroup>(mDbConnection, "SELECT EmployeeID, GroupID FROM EmployeesGroups ORDER BY GroupID, EmployeeID");

        /// <summary>
        /// The e-mail addresses of the group's active members that have one.
        /// </summary>
        public List<string> GetEmployeeEmailsForGroup(int groupId) =>
            DbRows.Values<string>(mDbConnection, "SELECT e.Email FROM EmployeesGroups AS eg JOIN Employees AS e ON e.ID = eg.EmployeeID"
                + " WHERE eg.GroupID = @groupId AND e.Deactivated = 0 AND e.Email IS NOT NULL ORDER BY e.ID", "@groupId", groupId);
    }

    public class EmployeeLocationProfilesDb
    {
        private readonly DbConnection mDbConnection;

        public EmployeeLocationProfilesDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// Unlike ProfileDb, this lists grants to deactivated employees or of deactivated profiles
        /// as well.
        /// </summary>
        public List<EmployeeLocationProfile> GetListOfAll() =>
            DbRows.Query<EmployeeLocationProfile>(mDbConnection, "SELECT EmployeeID, LocationID, ProfileID FROM EmployeeLocationProfiles ORDER BY EmployeeID, LocationID");
    }

    public class GroupsLocationsProfilesDb
    {
        private readonly DbConnection mDbConnection;

        public GroupsLocationsProfilesDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// Grants to deactivated groups are included; rows are sorted by group, then location.
        /// </summary>
        public List<GroupLocationProfile> GetListOfAll() =>
            DbRows.Query<GroupLocationProfile>(mDbConnection, "SELECT GroupID, LocationID, ProfileID FROM GroupsLocationsProfiles ORDER BY GroupID, LocationID");
    }
}
