/*
 * Read-only getters, one per table, each telling the base getter its query through SelectSql,
 * OrderBy or PrimaryKeyColumn, and adding narrower reads as SQL conditions with name/value
 * parameter pairs. The report and schedule getters take optional filters at construction and apply
 * them to every read: their GetAll and GetByPrimaryKey go through a private Filter that ANDs those
 * conditions with the caller's before the base Filter runs. The customization getters also resolve
 * defaults for an employee or for a location through the LocationsClosure table, and
 * WcfCustomizationUpdateGetter wraps a stored customization in an update.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Getters
{
    /// <summary>
    /// Shifts are sorted by name rather than by ID.
    /// </summary>
    public class WcfShiftGetter : AbstractGetter<WcfShift>
    {
        public WcfShiftGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        protected override string SelectSql => "SELECT ID, Name FROM Shifts";
        protected override string OrderBy => "Name";
    }

    public class WcfLocalFileServerGetter : AbstractGetter<WcfLocalFileServer>
    {
        public WcfLocalFileServerGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        protected override string SelectSql => "SELECT ID, ServerPath, Notes FROM LocalFileServers";
        protected override string OrderBy => "ID";
    }

    /// <summary>
    /// Customer-defined reports, optionally of one type or only those scheduled at a location.
    /// </summary>
    public class WcfReportGetter : AbstractGetter<WcfReport>
    {
        /// <summary>
        /// A null field means no filter. Both are set only by the second constructor and then apply
        /// to every read of this getter.
        /// </summary>
        private readonly ReportTypes? mReportType;
        private readonly int? mScheduledAtLocationId;

        public WcfReportGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        public WcfReportGetter(DbConnection dbConnection, ReportTypes? reportType, int? scheduledAtLocationId) : base(dbConnection)
        {
            mReportType = reportType;
            mScheduledAtLocationId = scheduledAtLocationId;
        }

        protected override string SelectSql => "SELECT ID, ReportType, Data FROM Reports";
        protected override string OrderBy => "ID";

        /// <summary>
        /// This goes through this class's Filter, not the base one, so the type and location
        /// filters apply to GetAll too.
        /// </summary>
        public override List<WcfReport> GetAll() => Filter(null);

        /// <summary>
        /// A lookup by ID also returns null when that report fails the getter's filters.
        /// </summary>
        public override WcfReport GetByPrimaryKey(int id) => Filter("ID = @pk", "@pk", id).FirstOrDefault();

        private new List<WcfReport> Filter(string where, params object[] parameters)
        {
            var conditions = new List<string>();
            var values = parameters.ToList();
            if (where != null)
            {
                conditions.Add(where);
            }
            if (mReportType != null)
            {
                conditions.Add("ReportType = @type");
                values.AddRange(new object[] { "@type", mReportType.Value });
            }
            if (mScheduledAtLocationId != null)
            {
                // This keeps the reports that have at least one schedule at the location, matched
                // through ScheduledReports.ReportCustomId.
                conditions.Add("ID IN (SELECT ReportCustomId FROM ScheduledReports WHERE LocationId = @location)");
                values.AddRange(new object[] { "@location", mScheduledAtLocationId.Value });
            }
            // With no condition the base Filter gets null, not an empty string.
            return base.Filter(conditions.Count == 0 ? null : string.Join(" AND ", conditions), values.ToArray());
        }
    }

    /// <summary>
    /// Report schedules, optionally only those of a location or of one standard report.
    /// </summary>
    public class WcfScheduledReportGetter : AbstractGetter<WcfScheduledReport>
    {
        private readonly int? mLocationId;
        private readonly ReportTypes? mReportStandardId;

        public WcfScheduledReportGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        public WcfScheduledReportGetter(DbConnection dbConnection, int? locationId, ReportTypes? reportStandardId) : base(dbConnection)
        {
            mLocationId = locationId;
            mReportStandardId = reportStandardId;
        }

        protected override string SelectSql => "SELECT * FROM ScheduledReports";
        protected override string OrderBy => "ID";

        public override List<WcfScheduledReport> GetAll() => Filter(null);

        /// <summary>
        /// A schedule outside the getter's location or standard report is not found by ID either.
        /// </summary>
        public override WcfScheduledReport GetByPrimaryKey(int id) => Filter("ID = @pk", "@pk", id).FirstOrDefault();

        /// <summary>
        /// Works like WcfReportGetter's Filter, with LocationId and ReportStandardId as the extra
        /// conditions.
        /// </summary>
        private new List<WcfScheduledReport> Filter(string where, params object[] parameters)
        {
            var conditions = new List<string>();
            var values = parameters.ToList();
            if (where != null)
            {
                conditions.Add(where);
            }
            if (mLocationId != null)
            {
                conditions.Add("LocationId = @location");
                values.AddRange(new object[] { "@location", mLocationId.Value });
            }
            if (mReportStandardId != null)
            {
                conditions.Add("ReportStandardId = @standard");
                values.AddRange(new object[] { "@standard", mReportStandardId.Value });
            }
            return base.Filter(conditions.Count == 0 ? null : string.Join(" AND ", conditions), values.ToArray());
        }
    }

    /// <summary>
    /// The texts of the CustomTexts table, also a page at a time.
    /// </summary>
    public class WcfCustomTextGetter : AbstractGetter<WcfCustomText>
    {
        public WcfCustomTextGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        protected override string SelectSql => "SELECT * FROM CustomTexts";
        protected override string OrderBy => "ID";

        /// <summary>
        /// limit texts from offset (by id); count is the number of all texts.
        /// </summary>
        public List<WcfCustomText> GetAll(int offset, int limit, out int count)
        {
            // The count is a separate statement from the page query. OFFSET/FETCH needs the ORDER
            // BY: offset 20 and limit 10 return the 21st to 30th texts by ID.
            count = Convert.ToInt32(DbRows.Scalar(mDbConnection, "SELECT COUNT(*) FROM CustomTexts"));
            return DbRows.Query<WcfCustomText>(mDbConnection, SelectSql + " ORDER BY ID OFFSET @offset ROWS FETCH NEXT @limit ROWS ONLY",
                "@offset", offset, "@limit", limit);
        }
    }

    /// <summary>
    /// Beyond plain reads, this getter picks defaults. An employee's come from
    /// CustomizationsEmployees. A location's come from the ancestor with the smallest
    /// LocationsClosure depth that has rows in CustomizationsLocations. If location 7 has ancestors
    /// at depths 1 and 2 that both have customizations, only the depth-1 ones return.
    /// </summary>
    public class WcfCustomizationGetter : AbstractGetter<WcfCustomization>
    {
        public WcfCustomizationGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        protected override string SelectSql => "SELECT ID, Name, Data FROM Customizations";
        protected override string OrderBy => "ID";

        /// <summary>
        /// The customizations the employee uses by default.
        /// </summary>
        public List<WcfCustomization> FilterByDefaultForEmployeeId(int employeeId) =>
            Filter("ID IN (SELECT CustomizationID FROM CustomizationsEmployees WHERE EmployeeID = @employee)", "@employee", employeeId);

        /// <summary>
        /// The customizations of the location, or else of its closest ancestor that has any.
        /// </summary>
        public List<WcfCustomization> FilterByDefaultForLocationId(int locationId) =>
            Filter("ID IN (SELECT cl.CustomizationID FROM CustomizationsLocations AS cl INNER JOIN LocationsClosure AS lc ON lc.Ancestor = cl.LocationID " +
                   "WHERE lc.Descendant = @location AND lc.Depth = (SELECT MIN(lc2.Depth) FROM LocationsClosure AS lc2 " +
                   "INNER JOIN CustomizationsLocations AS cl2 ON cl2.LocationID = lc2.Ancestor WHERE lc2.Descendant = @location))",
                   "@location", locationId);
    }

    /// <summary>
    /// An employee's default customizations as relations: Id1 the employee, Id2 the customization.
    /// </summary>
    public class WcfCustomizationRelation_Employee_Getter : AbstractGetter<WcfIdRelation>
    {
        public WcfCustomizationRelation_Employee_Getter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        /// <summary>
        /// The aliases let each row map onto WcfIdRelation's Id1 and Id2 by name.
        /// </summary>
        protected override string SelectSql => "SELECT EmployeeID AS Id1, CustomizationID AS Id2 FROM CustomizationsEmployees";
        protected override string PrimaryKeyColumn => "EmployeeID";

        /// <summary>
        /// Returns every row of the employee, one per customization, not a single relation.
        /// </summary>
        public List<WcfIdRelation> FilterByOwnerId(int employeeId) => Filter("EmployeeID = @owner", "@owner", employeeId);
    }

    /// <summary>
    /// A location's default customizations as relations: Id1 the location, Id2 the customization.
    /// </summary>
    public class WcfCustomizationRelation_Location_Getter : AbstractGetter<WcfIdRelation>
    {
        public WcfCustomizationRelation_Location_Getter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        /// <summary>
        /// Same shape as the employee relation getter, keyed by LocationID. FilterByOwnerId here
        /// matches only the location's own rows, with no ancestor lookup.
        /// </summary>
        protected override string SelectSql => "SELECT LocationID AS Id1, CustomizationID AS Id2 FROM CustomizationsLocations";
        protected override string PrimaryKeyColumn => "LocationID";

        public List<WcfIdRelation> FilterByOwnerId(int locationId) => Filter("LocationID = @owner", "@owner", locationId);
    }

    public class WcfCustomizationUpdateGetter
    {
        private readonly DbConnection mDbConnection;

        public WcfCustomizationUpdateGetter(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// The update that brings a device the stored customization; null when it is not stored.
        /// </summary>
        public WcfCustomizationUpdate GetPendingUpdate(int customizationId)
        {
            // Looks the customization up by ID on this getter's connection. A missing row gives
            // null rather than an update with no customization.
            var customization = new WcfCustomizationGetter(mDbConnection).GetByPrimaryKey(customizationId);
            return customization == null ? null : new WcfCustomizationUpdate { Customization = customization };
        }
    }
}
