/*
 * Reads locations and the rows around them (contacts, tree links, generic locations, template
 * items, favourites, pallets and device configurations) into the Wcf objects. Most of the location
 * queries go through WcfLocationGetter, which joins the caller's condition with its own
 * deactivated and type restrictions and appends the matching parameters. The tree queries use
 * LocationsClosure, where Depth 0 is the location itself, 1 its parent or child, and larger values
 * reach further. LocationWithRelationshipInfoGetter and WcfLocationUpdateGetter build on
 * WcfLocationGetter and then add the parent, children, profiles or favourites with further queries
 * per location.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using ToolControlDatabase.DataObjects;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Getters
{
    /// <summary>
    /// Locations with their contact. The (connection, deactivated, locationType) form restricts
    /// every read to locations with that deactivated flag and type; null leaves either open.
    /// </summary>
    public class WcfLocationGetter : AbstractPagedGetter<WcfLocation>
    {
        /// <summary>
        /// Null means reads are not restricted by the deactivated flag; only a value makes Restrict
        /// add a condition. The same holds for mLocationType below.
        /// </summary>
        private readonly bool? mDeactivated;
        private readonly LocationTypes? mLocationType;

        public WcfLocationGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        public WcfLocationGetter(DbConnection dbConnection, bool? deactivated, LocationTypes? locationType) : base(dbConnection)
        {
            mDeactivated = deactivated;
            mLocationType = locationType;
        }

        /// <summary>
        /// The LEFT JOIN keeps locations that have no contact row, so their ContactId reads as
        /// null.
        /// </summary>
        protected override string SelectSql =>
            "SELECT l.ID, l.LocationType, l.Name, l.CustomerID, l.Tag, l.Notes, l.Deactivated, l.TemplateID, c.EmployeeID AS ContactId " +
            "FROM Locations l LEFT JOIN LocationsContacts c ON c.LocationID = l.ID";

        protected override string DefaultOrderBy => "l.ID";

        protected override WcfLocation Read(DbDataReader r) => ReadLocation(r);

        /// <summary>
        /// Columns are read by the names and aliases that SelectSql gives. The `as` casts turn a
        /// DBNull into null, so a missing customer ID, tag, template or contact comes back as null
        /// rather than throwing.
        /// </summary>
        internal static WcfLocation ReadLocation(DbDataReader r)
        {
            return new WcfLocation((LocationTypes)Convert.ToInt32(r["LocationType"]))
            {
                Id = Convert.ToInt32(r["ID"]),
                Name = r["Name"] as string,
                CustomerId = r["CustomerID"] as string,
                Tag = r["Tag"] as string,
                Notes = r["Notes"] as string,
                Deactivated = Convert.ToBoolean(r["Deactivated"]),
                TemplateId = r["TemplateID"] as int?,
                ContactId = r["ContactId"] as int?,
            };
        }

        /// <summary>
        /// With a null condition, Restrict leaves only the instance restrictions, or no WHERE at
        /// all on an unrestricted getter.
        /// </summary>
        public override List<WcfLocation> GetAll() => Where(null);

        /// <summary>
        /// Null when no row has the ID, or when this instance's restrictions exclude it.
        /// </summary>
        public override WcfLocation GetByPrimaryKey(int id) => Where("l.ID = @id", "@id", id).FirstOrDefault();

        /// <summary>
        /// The parent of the location.
        /// </summary>
        public WcfLocation GetByChildLocationId(int childLocationId) =>
            Where("l.ID IN (SELECT Ancestor FROM LocationsClosure WHERE Descendant = @child AND Depth = 1)", "@child", childLocationId).FirstOrDefault();

        /// <summary>
        /// Null when no location has the customer ID; if several share it, only the first returned
        /// is kept.
        /// </summary>
        public WcfLocation GetByCustomerId(string customerId) => Where("l.CustomerID = @customerId", "@customerId", customerId).FirstOrDefault();

        /// <summary>
        /// The locations below the ancestor (not the ancestor itself), deepest first, so children
        /// come before their parents.
        /// </summary>
        public List<WcfLocation> FilterByAncestorLocationIdOrderedByDescDepth(int ancestorId, bool includeDeactivated)
        {
            // The SQL is built here instead of through Where because it needs the join to
            // LocationsClosure and the depth ordering. It still passes through Restrict, so the
            // instance restrictions apply. Depth > 0 leaves out the ancestor itself. For ancestor
            // A with child B (depth 1) and grandchild C (depth 2), the result is C, then B.
            var sql = SelectSql + " INNER JOIN LocationsClosure lc ON lc.Descendant = l.ID WHERE " +
                      Restrict("lc.Ancestor = @ancestor AND lc.Depth > 0" + (includeDeactivated ? "" : " AND l.Deactivated = @no")) +
                      " ORDER BY lc.Depth DESC, l.ID";
            // "@no" is passed even when includeDeactivated leaves it out of the SQL.
            return DbRows.Query(mDbConnection, sql, Read, Parameters("@ancestor", ancestorId, "@no", false));
        }

        /// <summary>
        /// Every location except those below the given one (which itself is kept).
        /// </summary>
        public List<WcfLocation> FilterByNotDescendantOfLocationId(int locationId, bool includeDeactivated) =>
            Where("l.ID NOT IN (SELECT Descendant FROM LocationsClosure WHERE Ancestor = @id AND Depth > 0)" +
                  (includeDeactivated ? "" : " AND l.Deactivated = @no"), "@id", locationId, "@no", false);

        /// <summary>
        /// Every Filter call from this getter goes through here, so the instance restrictions and
        /// their parameters are added to whatever condition the caller gives.
        /// </summary>
        internal List<WcfLocation> Where(string condition, params object[] parameters) => Filter(Restrict(condition), Parameters(parameters));

        /// <summary>
        /// The paged form of Where, used by LocationWithRelationshipInfoGetter.FilterBy; count is
        /// filled by the base Page.
        /// </summary>
        internal List<WcfLocation> PageWhere(int offset, int limit, out int count, string condition, params object[] parameters) =>
            Page(offset, limit, out count, Restrict(condition), Parameters(parameters));

        private string Restrict(string condition)
        {
            var conditions = new List<string>();
            if (condition != null) conditions.Add(condition);
            if (mDeactivated.HasValue) conditions.Add("l.Deactivated = @restrictDeactivated");
            if (mLocationType.HasValue) conditions.Add("l.LocationType = @restrictType");
            return conditions.Count == 0 ? null : string.Join(" AND ", conditions);
        }

        private object[] Parameters(params object[] parameters) =>
            parameters.Concat(new object[] { "@restrictDeactivated", mDeactivated, "@restrictType", mLocationType }).ToArray();
    }

    /// <summary>
    /// A location as devices receive it: with its parent and favourites.
    /// </summary>
    public class WcfLocationUpdateGetter
    {
        private readonly DbConnection mDbConnection;

        public WcfLocationUpdateGetter(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        public WcfLocationUpdate GetByPrimaryKey(int id)
        {
            // An unknown ID returns null at once, before the parent and favourites queries run.
            var location = new WcfLocationGetter(mDbConnection).GetByPrimaryKey(id);
            if (location == null) return null;
            // ParentId is null for a root location. The favourite IDs are the Id2 side of the
            // LocationsFavorites rows, in FavoriteID order.
            return new WcfLocationUpdate
            {
                Location = location,
                ParentId = new Update.LocationTreeDb(mDbConnection).GetParentId(id),
                LocationFavoriteIds = new WcfLocationsFavoritesGetter(mDbConnection).FilterByLocationId(id).Select(f => f.Id2).ToList(),
            };
        }
    }

    /// <summary>
    /// Adds to a location its parent, its direct children and the employee and group profiles given
    /// at it; each location costs four further queries.
    /// </summary>
    public class LocationWithRelationshipInfoGetter
    {
        private readonly DbConnection mDbConnection;

        public LocationWithRelationshipInfoGetter(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        public LocationWithRelationshipInfo GetByPrimaryKey(int id)
        {
            // Null for an unknown ID, so no relationship queries run.
            var location = new WcfLocationGetter(mDbConnection).GetByPrimaryKey(id);
            return location == null ? null : WithRelationships(location);
        }

        /// <summary>
        /// One page of the locations matching every filter given; locationId keeps that location
        /// and those below it.
        /// </summary>
        public List<LocationWithRelationshipInfo> FilterBy(int offset, int limit, out int count, bool? deactivated, string customerId,
            int? templateId, int? locationType, int? locationId)
        {
            // Each filter that is given adds one condition, and they are ANDed; with none given
            // the page covers every location.
            var conditions = new List<string>();
            if (deactivated.HasValue) conditions.Add("l.Deactivated = @deactivated");
            if (customerId != null) conditions.Add("l.CustomerID = @customerId");
            if (templateId.HasValue) conditions.Add("l.TemplateID = @templateId");
            if (locationType.HasValue) conditions.Add("l.LocationType = @locationType");
            // The closure rows include Depth 0, so the location named by locationId is kept along
            // with everything below it.
            if (locationId.HasValue) conditions.Add("l.ID IN (SELECT Descendant FROM LocationsClosure WHERE Ancestor = @locationId)");
            // An unrestricted WcfLocationGetter is used, so only these conditions apply. All five
            // parameters are passed whichever conditions are present. Paging happens in SQL first,
            // so WithRelationships runs only for the rows of the returned page.
            return new WcfLocationGetter(mDbConnection).PageWhere(offset, limit, out count, conditions.Count == 0 ? null : string.Join(" AND ", conditions),
                    "@deactivated", deactivated, "@customerId", customerId, "@templateId", templateId, "@locationType", locationType, "@locationId", locationId)
                .Select(WithRelationships).ToList();
        }

        /// <summary>
        /// Children come from the Depth 1 closure rows, in ID order. The profiles come from
        /// EmployeeLocationProfiles and GroupsLocationsProfiles, both mapped into
        /// WcfProfileRelation with TargetID as the employee or group.
        /// </summary>
        private LocationWithRelationshipInfo WithRelationships(WcfLocation location)
        {
            return new LocationWithRelationshipInfo(location,
                new Update.LocationTreeDb(mDbConnection).GetParentId(location.Id),
                DbRows.Values<int>(mDbConnection, "SELECT Descendant FROM LocationsClosure WHERE Ancestor = @id AND Depth = 1 ORDER BY Descendant", "@id", location.Id),
                DbRows.Query<WcfProfileRelation>(mDbConnection,
                    "SELECT EmployeeID AS TargetID, ProfileID FROM EmployeeLocationProfiles WHERE LocationID = @id ORDER BY EmployeeID", "@id", location.Id),
                DbRows.Query<WcfProfileRelation>(mDbConnection,
                    "SELECT GroupID AS TargetID, ProfileID FROM GroupsLocationsProfiles WHERE LocationID = @id ORDER BY GroupID", "@id", location.Id));
        }
    }

    public class WcfLocationGenericGetter : AbstractPagedGetter<WcfLocationGeneric>
    {
        public WcfLocationGenericGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        protected override string SelectSql => "SELECT ID, Name, Types, Deactivated FROM LocationsGeneric";

        protected override string DefaultOrderBy => "ID";

        /// <summary>
        /// The Types column is cast straight to LocationGenericTypes.
        /// </summary>
        protected override WcfLocationGeneric Read(DbDataReader r) =>
            new WcfLocationGeneric(Convert.ToInt32(r["ID"]), r["Name"] as string, (LocationGenericTypes)Convert.ToInt32(r["Types"]))
            {
                Deactivated = Convert.ToBoolean(r["Deactivated"])
            };
    }

    public class WcfLocationTemplateItemGetter : AbstractGetter<LocationTemplateItem>
    {
        public WcfLocationTemplateItemGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        /// <summary>
        /// The aliases match the LocationTemplateItem property names the base getter fills.
        /// </summary>
        protected override string SelectSql => "SELECT TemplateID AS TemplateId, GenericID AS GenericId, WorkOrderEnabled FROM LocationTemplateItems";

        protected override string OrderBy => "TemplateID, GenericID";

        public List<LocationTemplateItem> FilterByTemplateId(int templateId) => Filter("TemplateID = @id", "@id", templateId);
    }

    /// <summary>
    /// Favourites of a location: Id1 the location, Id2 the favourite location.
    /// </summary>
    public class WcfLocationsFavoritesGetter : AbstractGetter<WcfIdRelation>
    {
        public WcfLocationsFavoritesGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        protected override string SelectSql => "SELECT LocationID AS Id1, FavoriteID AS Id2 FROM LocationsFavorites";

        protected override string OrderBy => "LocationID, FavoriteID";

        public List<WcfIdRelation> FilterByLocationId(int locationId) => Filter("LocationID = @id", "@id", locationId);
    }

    public class WcfPalletGetter : AbstractGetter<Pallet>
    {
        public WcfPalletGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        protected override string SelectSql => "SELECT ID, LocationID, Name FROM Pallets";

        protected override string OrderBy => "ID";

        public List<Pallet> FilterByLocationId(int locationId) => Filter("LocationID = @id", "@id", locationId);
    }

    /// <summary>
    /// Device configurations. Each column of a Configs row other than its ids is one parameter
    /// (name = column, value as invariant text).
    /// </summary>
    public class WcfConfigGetter : AbstractGetter<WcfConfig>
    {
        /// <summary>
        /// Read is overridden here because the column set of Configs is not fixed in this code.
        /// </summary>
        public WcfConfigGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        /// <summary>
        /// SELECT * means every column added to Configs becomes a parameter of each config without
        /// changes here.
        /// </summary>
        protected override string SelectSql => "SELECT * FROM Configs";

        protected override string OrderBy => "ID";

        protected override WcfConfig Read(DbDataReader r)
        {
            var config = new WcfConfig { Parameters = new List<WcfParameter>() };
            for (int i = 0; i < r.FieldCount; i++)
            {
                var name = r.GetName(i);
                // ID and LocationID are matched ignoring case and must be int columns for
                // GetInt32. Every other column becomes a parameter. A DBNull becomes an empty
                // string through Convert.ToString, and the invariant culture writes 1.5 as "1.5"
                // whatever the server locale.
                if (name.Equals("ID", StringComparison.OrdinalIgnoreCase)) config.Id = r.GetInt32(i);
                else if (name.Equals("LocationID", StringComparison.OrdinalIgnoreCase)) config.LocationId = r.GetInt32(i);
                else config.Parameters.Add(new WcfParameter { Name = name, Value = Convert.ToString(r.IsDBNull(i) ? null : r.GetValue(i), CultureInfo.InvariantCulture) });
            }
            return config;
        }

        /// <summary>
        /// The configuration of the location or, where it has none, of its closest ancestor that
        /// has one.
        /// </summary>
        public WcfConfig GetAppliedConfigForLocationId(int locationId) =>
            DbRows.Query(mDbConnection, "SELECT TOP 1 cfg.* FROM LocationsClosure lc INNER JOIN Configs cfg ON cfg.LocationID = lc.Ancestor " +
                                        "WHERE lc.Descendant = @id ORDER BY lc.Depth", Read, "@id", locationId).FirstOrDefault();
    }
}
