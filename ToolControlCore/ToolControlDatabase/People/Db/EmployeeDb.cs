using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlDatabase.Getters;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// Reads employees. Unless it reads the raw data, it sees only active (not deactivated)
    /// employees.
    /// </summary>
    public class EmployeeDb
    {
        private readonly DbConnection mDbConnection;
        private readonly WcfEmployeeGetter mGetter;

        public EmployeeDb(DbConnection dbConnection, bool gotoRawData = false)
        {
            mDbConnection = dbConnection;
            mGetter = new WcfEmployeeGetter(dbConnection, gotoRawData ? null : "e.Deactivated = 0");
        }

        public WcfEmployee GetById(int id) => mGetter.GetByPrimaryKey(id);

        public List<WcfEmployee> GetListOfAll() => mGetter.GetAll();

        /// <summary>
        /// The employee with this badge, or with it as a temporary badge that has not ended.
        /// </summary>
        public WcfEmployee GetByBadge(string badge)
        {
            var id = DbRows.Scalar(mDbConnection, "SELECT TOP 1 EmployeeID FROM Badges WHERE Badge = @badge AND (Temporary = 0 OR EndTime > @now) ORDER BY Temporary",
                "@badge", badge, "@now", DateTime.UtcNow);
            return id == null ? null : GetById(Convert.ToInt32(id));
        }

        /// <summary>
        /// The employees holding issued tools whom the employee may read (Read permission at
        /// their home location).
        /// </summary>
        public IEnumerable<WcfEmployee> GetDistinctEmployeesWithIssuedTools(int loggedInEmployeeId)
        {
            var ids = DbRows.Values<int>(mDbConnection, "SELECT DISTINCT EmployeeID FROM IssuedTools WHERE EmployeeID IS NOT NULL");
            var employees = ids.Select(GetById).Where(e => e != null).ToList();
            var profileDb = new ProfileDb(mDbConnection);
            var readable = employees.Select(e => e.HomeLocationId).Distinct()
                .Where(location => profileDb.GetEmployeeCombinedPermissions(loggedInEmployeeId, location)[(int)Permissions.Read]).ToList();
            return employees.Where(e => readable.Contains(e.HomeLocationId)).OrderBy(e => e.LastName).ThenBy(e => e.FirstName);
        }
    }

    public class EmployeeAccessDb
    {
        private readonly DbConnection mDbConnection;

        public EmployeeAccessDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// The employee's access without its password hash (an update keeps the stored password
        /// while PwHash stays null); null when the employee has none.
        /// </summary>
        public WcfEmployeeAccess GetById(int employeeId) =>
            DbRows.Query(mDbConnection, "SELECT ForcePwChange FROM EmployeeAccess WHERE EmployeeID = @id",
                r => new WcfEmployeeAccess { EmployeeId = employeeId, ForcePwChange = (bool)r["ForcePwChange"] }, "@id", employeeId).FirstOrDefault();
    }

    /// <summary>
    /// The API tokens, one per employee; times are Unix seconds.
    /// </summary>
    public class EmployeeTokensDb
    {
        private const string Select = "SELECT EmployeeID, IssuedAt, NotBefore, Expires FROM EmployeeTokens";

        private readonly DbConnection mDbConnection;

        public EmployeeTokensDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        public List<WcfEmployeeToken> GetListOfAll() => DbRows.Query(mDbConnection, Select + " ORDER BY EmployeeID", Read);

        public WcfEmployeeToken GetByEmployeeId(int employeeId) =>
            DbRows.Query(mDbConnection, Select + " WHERE EmployeeID = @id", Read, "@id", employeeId).FirstOrDefault();

        /// <summary>
        /// The token is the one stored for its employee, the employee is active, and the token is
        /// valid now.
        /// </summary>
        public bool IsActiveToken(WcfEmployeeToken token)
        {
            if (token == null)
            {
                return false;
            }
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return Convert.ToInt32(DbRows.Scalar(mDbConnection, "SELECT COUNT(*) FROM EmployeeTokens AS t JOIN Employees AS e ON e.ID = t.EmployeeID"
                + " WHERE t.EmployeeID = @id AND t.IssuedAt = @issuedAt AND t.NotBefore = @notBefore AND t.Expires = @expires AND e.Deactivated = 0"
                + " AND t.NotBefore <= @now AND t.Expires > @now",
                "@id", token.EmployeeId, "@issuedAt", token.IssuedAt, "@notBefore", token.NotBefore, "@expires", token.Expires, "@now", now)) > 0;
        }

        private static WcfEmployeeToken Read(DbDataReader reader) =>
            new WcfEmployeeToken(Convert.ToInt32(reader["EmployeeID"]), Convert.ToInt64(reader["IssuedAt"]), Convert.ToInt64(reader["NotBefore"]), Convert.ToInt64(reader["Expires"]));
    }
}
