using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem.Enums;

namespace ToolControlDatabase.Update
{
    public partial class LocationDb
    {
        /// <summary>
        /// The active locations at which the employee holds the permission, with their types, from
        /// the root down (checked as they are enumerated).
        /// </summary>
        public IEnumerable<(int Id, LocationTypes Type)> GetLocationsWithPermission(int employeeId, Permissions permission)
        {
            var profileDb = new ProfileDb(mDbConnection);
            return DbRows.Query(mDbConnection,
                    "SELECT l.ID, l.LocationType FROM Locations l INNER JOIN LocationsClosure lc ON lc.Descendant = l.ID AND lc.Ancestor = @root " +
                    "WHERE l.Deactivated = @no ORDER BY lc.Depth, l.ID",
                    r => (Convert.ToInt32(r["ID"]), (LocationTypes)Convert.ToInt32(r["LocationType"])), "@root", ToolControlOperations.EventLog.EventLog.ROOT_LOCATION_ID, "@no", false)
                .Where(l => profileDb.GetEmployeeCombinedPermissions(employeeId, l.Item1)[(int)permission]);
        }
    }

    public partial class LocationTreeDb
    {
        /// <summary>
        /// Whether the employee holds the permission at the location, through the profiles given at
        /// the location and at its ancestors.
        /// </summary>
        public bool PermissionCheck(int employeeId, int locationId, Permissions permission) =>
            new ProfileDb(mDbConnection).GetEmployeeCombinedPermissions(employeeId, locationId)[(int)permission];
    }
}
