/*
 * Getters that read tools on their way through drop-off, with their bags and history, each by
 * giving a select and a default order to AbstractGetter and narrowing it through Filter with a
 * condition and name/value parameter pairs. The personal-tool getter reads each tool's statuses
 * with a query of its own once its list is read. The display getter joins each tool to its master
 * tool, its device location and its issue, and splits every row into three objects by column
 * prefix. "Drop-off candidate" means a tool that has no ToolsInProcess row yet.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlDatabase.Update;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Getters
{
    public class WcfPersonalToolGetter : AbstractGetter<WcfPersonalTool>
    {
        public WcfPersonalToolGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        protected override string SelectSql => "SELECT ID, OwnerId, Description FROM PersonalTools";

        protected override string OrderBy => "ID";

        /// <summary>
        /// Statuses are added after the base read, so every list this getter returns carries them.
        /// </summary>
        public override List<WcfPersonalTool> GetAll() => WithStatuses(base.GetAll());

        public override WcfPersonalTool GetByPrimaryKey(int id) => WithStatuses(Filter("ID = @id", "@id", id)).FirstOrDefault();

        /// <summary>
        /// The employee's personal tools that are not on their way through drop-off already.
        /// </summary>
        public List<WcfPersonalTool> FilterByOwnerIdAndDropOffCandidate(int ownerId) => WithStatuses(Filter(
            "OwnerId = @owner AND NOT EXISTS (SELECT 1 FROM ToolsInProcess AS tip WHERE tip.PersonalToolID = PersonalTools.ID)", "@owner", ownerId));

        /// <summary>
        /// The personal tools in a tracking bag.
        /// </summary>
        public List<WcfPersonalTool> FilterByTrackingId(int trackingId) =>
            WithStatuses(Filter("ID IN (SELECT PersonalToolID FROM ToolsInProcess WHERE TrackingID = @bag)", "@bag", trackingId));

        /// <summary>
        /// Runs one status query per tool once the list is read; an empty list runs no query.
        /// </summary>
        private List<WcfPersonalTool> WithStatuses(List<WcfPersonalTool> tools)
        {
            foreach (var tool in tools)
            {
                // A tool with no PersonalToolStatus rows gets an empty array, not null.
                tool.Statuses = DbRows.Values<ToolStatuses>(mDbConnection, "SELECT StatusID FROM PersonalToolStatus WHERE PersonalToolID = @id ORDER BY StatusID",
                    "@id", tool.Id).ToArray();
            }
            return tools;
        }
    }

    public class WcfToolInProcessGetter : AbstractGetter<WcfToolInProcess>
    {
        public WcfToolInProcessGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        protected override string SelectSql => "SELECT * FROM ToolsInProcess";

        protected override string OrderBy => "ID";

        /// <summary>
        /// Null when the tool has no ToolsInProcess row, that is, when it is not in process.
        /// </summary>
        public WcfToolInProcess GetByToolId(int toolId) => Filter("ToolID = @id", "@id", toolId).FirstOrDefault();

        public WcfToolInProcess GetByPersonalToolId(int personalToolId) => Filter("PersonalToolID = @id", "@id", personalToolId).FirstOrDefault();

        public List<WcfToolInProcess> FilterByLocationId(int locationId) => Filter("LocationId = @location", "@location", locationId);

        public List<WcfToolInProcess> FilterByDestLocationId(int destLocationId) => Filter("DestLocationId = @location", "@location", destLocationId);

        public List<WcfToolInProcess> FilterByLocationIdOrDestLocationId(int locationId) =>
            Filter("LocationId = @location OR DestLocationId = @location", "@location", locationId);
    }

    public class WcfTrackingBagGetter : AbstractGetter<WcfTrackingBag>
    {
        public WcfTrackingBagGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        protected override string SelectSql => "SELECT ID, Tag FROM TrackingBags";

        protected override string OrderBy => "ID";

        /// <summary>
        /// Null when no bag has the tag.
        /// </summary>
        public WcfTrackingBag GetByTag(string tag) => Filter("Tag = @tag", "@tag", tag).FirstOrDefault();

        /// <summary>
        /// The bags holding tools or personal tools in process at the location, leaving out those
        /// where any tool has the status (for example bags already picked up).
        /// </summary>
        public List<WcfTrackingBag> FilterByToolInProcessLocationIdAndNotToolStatus(int locationId, ToolStatuses status) => Filter(
            "ID IN (SELECT TrackingID FROM ToolsInProcess WHERE LocationId = @location) AND NOT EXISTS (SELECT 1 FROM ToolsInProcess AS tip "
            + "WHERE tip.TrackingID = TrackingBags.ID AND (tip.ToolID IN (SELECT ToolID FROM ToolStatus WHERE StatusID = @status) "
            + "OR tip.PersonalToolID IN (SELECT PersonalToolID FROM PersonalToolStatus WHERE StatusID = @status)))",
            "@location", locationId, "@status", status);
    }

    public class WcfToolProcessHistoryGetter : AbstractGetter<WcfToolProcessHistory>
    {
        public WcfToolProcessHistoryGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        protected override string SelectSql => "SELECT * FROM ToolProcessHistory";

        protected override string OrderBy => "ID";

        /// <summary>
        /// Each history row of the tool; an unknown tool id gives an empty list.
        /// </summary>
        public List<WcfToolProcessHistory> FilterByToolId(int toolId) => Filter("ToolID = @tool", "@tool", toolId);
    }

    /// <summary>
    /// Tools as lists show them, with their part, the kind of device holding them and their issue.
    /// The user-defined field cache of the callers' form is not needed: the display carries no
    /// user-defined values.
    /// </summary>
    public class WcfToolDisplayGetter : AbstractPagedGetter<WcfToolDisplay>
    {
        /// <summary>
        /// No order column is passed to the base, so DefaultOrderBy (t.ID) orders every read.
        /// </summary>
        public WcfToolDisplayGetter(DbConnection dbConnection, IUserDefinedFieldCacheProvider udfCache) : base(dbConnection)
        {
        }

        /// <summary>
        /// INNER JOIN leaves out any tool whose master tool row is missing; the LEFT JOINs keep
        /// tools without a device location or an issue, with NULL in those columns. A tool with two
        /// IssuedTools rows appears twice. The Tag subquery takes the tag with the lowest id. The
        /// D_ and I_ aliases keep these columns apart from t.* for Read.
        /// </summary>
        protected override string SelectSql =>
            "SELECT t.*, (SELECT TOP 1 g.Tag FROM Tags AS g WHERE g.ToolID = t.ID ORDER BY g.ID) AS Tag, mt.PartNumber AS D_PartNumber, mt.Description AS D_Description, "
            + "l.LocationType AS D_DeviceLocationType, it.ToolID AS I_ToolId, it.LoggingToolID AS I_LoggingToolId, it.EmployeeID AS I_EmployeeId, "
            + "it.LocationID AS I_LocationId, it.GenericID AS I_GenericId, it.WorkOrder AS I_WorkOrder, it.IssuedTime AS I_IssuedTime, "
            + "it.Quantity AS I_Quantity, it.IssueBehavior AS I_IssueBehavior, it.InTransit AS I_InTransit "
            + "FROM Tools AS t INNER JOIN MasterTools AS mt ON mt.ID = t.MasterToolID LEFT JOIN Locations AS l ON l.ID = t.DeviceLocationID "
            + "LEFT JOIN IssuedTools AS it ON it.ToolID = t.ID";

        /// <summary>
        /// Qualified with t. because the joined tables also have ID columns, which would make an
        /// unqualified ID in a condition ambiguous.
        /// </summary>
        protected override string PrimaryKeyColumn => "t.ID";

        protected override string DefaultOrderBy => "t.ID";

        /// <summary>
        /// All three Fill calls read the same row, each taking only the columns whose names match
        /// its prefix plus a property.
        /// </summary>
        protected override WcfToolDisplay Read(DbDataReader reader)
        {
            var display = Fill(new WcfToolDisplay(), reader, "D_");
            // With no prefix, Fill matches the t.* columns and Tag to WcfTool's properties.
            display.Tool = Fill(new WcfTool(0), reader);
            // I_ToolId is NULL exactly when the LEFT JOIN found no issue, so a tool never issued
            // gets IssuedTool null instead of an empty issue.
            display.IssuedTool = reader["I_ToolId"] is System.DBNull ? null : Fill(new WcfIssuedTool(), reader, "I_");
            return display;
        }

        public List<WcfToolDisplay> FilterByIssuedToEmployee(int employeeId) => Filter("it.EmployeeID = @employee", "@employee", employeeId);

        /// <summary>
        /// The active tools issued to the employee that are not on their way through drop-off
        /// already.
        /// </summary>
        public List<WcfToolDisplay> FilterByIssuedToEmployeeAndDropOffCandidate(int employeeId) => Filter(DropOffCandidate, "@employee", employeeId);

        /// <summary>
        /// The drop-off candidates of the employee that the requester may drop off, by the
        /// permissions at each tool's home location: with PermissiveToolListRequester among the
        /// permissions the requester needs it, with PermissiveToolListMemberMustBePublic the
        /// employee needs that one.
        /// </summary>
        public List<WcfToolDisplay> FilterByIssuedToEmployeeAndDropOffCandidateAndPermission(int employeeId, int requesterId, Permissions permissions)
        {
            var profileDb = new ProfileDb(mDbConnection);
            // True only when every bit of the flag is set in the caller's mask; for example, a
            // mask holding only PermissiveToolListRequester requires that flag and not
            // PermissiveToolListMemberMustBePublic.
            bool Requires(Permissions permission) => (permissions & permission) == permission;
            // The combined permissions are indexed by the flag's integer value, at the given
            // employee's permissions for that location.
            bool Holds(int employee, int location, Permissions permission) => profileDb.GetEmployeeCombinedPermissions(employee, location)[(int)permission];
            // Each check runs only when its flag is required, and it looks up permissions at each
            // tool's own home location, so tools of one employee may pass or fail separately. With
            // both flags required, the requester and the employee must each hold their flag there.
            return FilterByIssuedToEmployeeAndDropOffCandidate(employeeId).Where(t =>
                (!Requires(Permissions.PermissiveToolListRequester) || Holds(requesterId, t.Tool.HomeLocationID, Permissions.PermissiveToolListRequester))
                && (!Requires(Permissions.PermissiveToolListMemberMustBePublic) || Holds(employeeId, t.Tool.HomeLocationID, Permissions.PermissiveToolListMemberMustBePublic)))
                .ToList();
        }

        /// <summary>
        /// The tools in a tracking bag.
        /// </summary>
        public List<WcfToolDisplay> FilterByTrackingId(int trackingId) =>
            Filter("t.ID IN (SELECT ToolID FROM ToolsInProcess WHERE TrackingID = @bag)", "@bag", trackingId);

        /// <summary>
        /// Uses the t and it aliases of SelectSql, so it fits only this getter's select; tools that
        /// are deactivated or already have a ToolsInProcess row are left out.
        /// </summary>
        private const string DropOffCandidate =
            "it.EmployeeID = @employee AND t.Deactivated = 0 AND NOT EXISTS (SELECT 1 FROM ToolsInProcess AS tip WHERE tip.ToolID = t.ID)";
    }
}
