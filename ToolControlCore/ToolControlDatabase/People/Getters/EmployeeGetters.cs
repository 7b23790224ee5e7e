/*
 * Reads employees for the service. WcfEmployeeGetter builds each employee from one row of a select
 * that joins its permanent and temporary badge. WcfEmployeeUpdateGetter reuses that select and
 * reader, then completes each employee with its access row, group ids and location profiles, one
 * query per part, after the page is read. WcfTemporaryBadgeGetter reads the temporary badge rows
 * alone. All three take the caller's extra condition and order through ConditionalGetter.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Getters
{
    /// <summary>
    /// Employees with their badge and temporary badge.
    /// </summary>
    public class WcfEmployeeGetter : ConditionalGetter<WcfEmployee>
    {
        /// <summary>
        /// Both joins are LEFT, so an employee without a badge still reads, with Badge, TempBadge
        /// and TempBadgeEnd null. The Temporary flag decides which badge row lands under which
        /// alias.
        /// </summary>
        internal const string Select = "SELECT e.*, b.Badge, t.Badge AS TempBadge, t.EndTime AS TempBadgeEnd FROM Employees AS e"
            + " LEFT JOIN Badges AS b ON b.EmployeeID = e.ID AND b.Temporary = 0 LEFT JOIN Badges AS t ON t.EmployeeID = e.ID AND t.Temporary = 1";

        public WcfEmployeeGetter(DbConnection connection, string condition = null, string orderBy = null) : base(connection, condition, orderBy)
        {
        }

        protected override string SelectSql => Select;

        /// <summary>
        /// Qualified with the alias e, as conditions and the default page order run against the
        /// joined select.
        /// </summary>
        protected override string PrimaryKeyColumn => "e.ID";

        protected override WcfEmployee Read(DbDataReader reader) => ReadEmployee(reader);

        internal static WcfEmployee ReadEmployee(DbDataReader reader)
        {
            var employee = DbRows.Map<WcfEmployee>(reader);
            // A null TempBadge means no temporary badge row joined, and TemporaryBadge stays as
            // Map left it. Otherwise the badge takes the employee's id, and its end time is
            // converted through DbRows.FromDbValue.
            if (!(reader["TempBadge"] is DBNull))
            {
                employee.TemporaryBadge = new WcfTemporaryBadge
                {
                    EmployeeId = employee.Id,
                    Badge = (string)reader["TempBadge"],
                    EndTime = (DateTime)DbRows.FromDbValue(reader["TempBadgeEnd"], typeof(DateTime)),
                };
            }
            return employee;
        }
    }

    /// <summary>
    /// Employees with their access (never the password hash), groups and location profiles.
    /// </summary>
    public class WcfEmployeeUpdateGetter : ConditionalGetter<WcfEmployeeUpdate>
    {
        public WcfEmployeeUpdateGetter(DbConnection connection, string condition = null, string orderBy = null) : base(connection, condition, orderBy)
        {
        }

        protected override string SelectSql => WcfEmployeeGetter.Select;

        protected override string PrimaryKeyColumn => "e.ID";

        protected override WcfEmployeeUpdate Read(DbDataReader reader) => new WcfEmployeeUpdate { Employee = WcfEmployeeGetter.ReadEmployee(reader) };

        /// <summary>
        /// A page of the employees homed at the location or below it, those with the customer id
        /// when one is given.
        /// </summary>
        public List<WcfEmployeeUpdate> FilterBy(int offset, int limit, out int count, string customerId, int locationId)
        {
            // Matches the home location itself or any location listed as its descendant in
            // LocationsClosure. The single @location value is used in both places.
            var where = "(e.HomeLocationID = @location OR e.HomeLocationID IN (SELECT Descendant FROM LocationsClosure WHERE Ancestor = @location))";
            return customerId == null
                ? Page(where, offset, limit, out count, "@location", locationId)
                : Page(where + " AND e.CustomerID = @customerId", offset, limit, out count, "@location", locationId, "@customerId", customerId);
        }

        /// <summary>
        /// Runs three queries per employee read. EmployeeAccess stays null when the employee has no
        /// access row. Groups and profiles come sorted, so they read in a stable order.
        /// </summary>
        protected override List<WcfEmployeeUpdate> Complete(List<WcfEmployeeUpdate> items)
        {
            foreach (var item in items)
            {
                int id = item.Employee.Id;
                item.EmployeeAccess = DbRows.Query(mDbConnection, "SELECT EmployeeID, ForcePwChange FROM EmployeeAccess WHERE EmployeeID = @id",
                    r => new WcfEmployeeAccess { EmployeeId = id, ForcePwChange = (bool)r["ForcePwChange"] }, "@id", id).FirstOrDefault();
                item.Groups = DbRows.Values<int>(mDbConnection, "SELECT GroupID FROM EmployeesGroups WHERE EmployeeID = @id ORDER BY GroupID", "@id", id);
                item.LocationProfiles = DbRows.Query<WcfProfileRelation>(mDbConnection,
                    "SELECT LocationID AS TargetID, ProfileID FROM EmployeeLocationProfiles WHERE EmployeeID = @id ORDER BY LocationID, ProfileID", "@id", id);
            }
            return items;
        }
    }

    public class WcfTemporaryBadgeGetter : ConditionalGetter<WcfTemporaryBadge>
    {
        public WcfTemporaryBadgeGetter(DbConnection connection, string condition = null, string orderBy = null) : base(connection, condition, orderBy)
        {
        }

        /// <summary>
        /// The derived table tb exposes only EmployeeID, Badge and EndTime. A caller's condition
        /// and order name these columns, and the page count can wrap the select.
        /// </summary>
        protected override string SelectSql => "SELECT * FROM (SELECT EmployeeID, Badge, EndTime FROM Badges WHERE Temporary = 1) AS tb";

        protected override string PrimaryKeyColumn => "EmployeeID";
    }
}
