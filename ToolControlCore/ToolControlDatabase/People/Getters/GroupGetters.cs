/*
 * Reads groups. WcfGroupGetter gives the bare group rows. WcfGroupUpdateGetter reads the same
 * columns, wraps each row as an update, and completes it with its member ids and location
 * profiles, one pair of queries per group, after the page is read.
 */
using System.Collections.Generic;
using System.Data.Common;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Getters
{
    public class WcfGroupGetter : ConditionalGetter<WcfGroup>
    {
        public WcfGroupGetter(DbConnection connection, string condition = null, string orderBy = null) : base(connection, condition, orderBy)
        {
        }

        protected override string SelectSql => "SELECT ID, Name, Deactivated, HomeLocationID FROM Groups";
    }

    /// <summary>
    /// Groups with their members and location profiles.
    /// </summary>
    public class WcfGroupUpdateGetter : ConditionalGetter<WcfGroupUpdate>
    {
        public WcfGroupUpdateGetter(DbConnection connection, string condition = null, string orderBy = null) : base(connection, condition, orderBy)
        {
        }

        protected override string SelectSql => "SELECT ID, Name, Deactivated, HomeLocationID FROM Groups";

        protected override WcfGroupUpdate Read(DbDataReader reader) => new WcfGroupUpdate { Group = DbRows.Map<WcfGroup>(reader) };

        /// <summary>
        /// A page of the groups homed at the location or below it; active or deactivated ones only
        /// when deactivated is given.
        /// </summary>
        public List<WcfGroupUpdate> FilterBy(int offset, int limit, out int count, bool? deactivated, int locationId)
        {
            // Matches groups homed at the location or at any of its descendants in
            // LocationsClosure. With deactivated given, e.g. false, only the active groups of that
            // subtree are counted and paged.
            var where = "(HomeLocationID = @location OR HomeLocationID IN (SELECT Descendant FROM LocationsClosure WHERE Ancestor = @location))";
            return deactivated == null
                ? Page(where, offset, limit, out count, "@location", locationId)
                : Page(where + " AND Deactivated = @deactivated", offset, limit, out count, "@location", locationId, "@deactivated", deactivated.Value);
        }

        /// <summary>
        /// Members are sorted by employee id, and profiles by location then profile, so the lists
        /// read in a stable order.
        /// </summary>
        protected override List<WcfGroupUpdate> Complete(List<WcfGroupUpdate> items)
        {
            foreach (var item in items)
            {
                int id = item.Group.Id;
                item.Employees = DbRows.Values<int>(mDbConnection, "SELECT EmployeeID FROM EmployeesGroups WHERE GroupID = @id ORDER BY EmployeeID", "@id", id);
                item.LocationProfiles = DbRows.Query<WcfProfileRelation>(mDbConnection,
                    "SELECT LocationID AS TargetID, ProfileID FROM GroupsLocationsProfiles WHERE GroupID = @id ORDER BY LocationID, ProfileID", "@id", id);
            }
            return items;
        }
    }
}
