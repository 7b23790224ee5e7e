using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlDatabase.DataObjects;
using ToolControlDatabase.Getters;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// Rows of the Locations table.
    /// </summary>
    public partial class LocationDb
    {
        private readonly DbConnection mDbConnection;

        public LocationDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        public int Add(WcfLocation location) => DbRows.Insert(mDbConnection, "Locations", location, "ID", nameof(WcfLocation.ContactId));

        public void Update(WcfLocation location) => DbRows.Update(mDbConnection, "Locations", location, "ID", nameof(WcfLocation.ContactId));
    }

    /// <summary>
    /// The location tree as the closure table LocationsClosure holds it: a row for every location
    /// and each of its ancestors (itself at depth 0).
    /// </summary>
    public partial class LocationTreeDb
    {
        private readonly DbConnection mDbConnection;

        public LocationTreeDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        public List<WcfLocationTreeLink> GetCompleteLinkList() =>
            DbRows.Query<WcfLocationTreeLink>(mDbConnection,
                "SELECT Ancestor AS AncestorId, Descendant AS DescendantId, Depth FROM LocationsClosure ORDER BY Descendant, Depth");

        public int? GetParentId(int locationId) =>
            DbRows.Values<int>(mDbConnection, "SELECT Ancestor FROM LocationsClosure WHERE Descendant = @id AND Depth = 1", "@id", locationId)
                .Cast<int?>().FirstOrDefault();

        /// <summary>
        /// Places a new location under its parent (a root when parentId is null).
        /// </summary>
        public void AddLocation(int locationId, int? parentId)
        {
            DbRows.Execute(mDbConnection, "INSERT INTO LocationsClosure (Ancestor, Descendant, Depth) VALUES (@id, @id, 0)", "@id", locationId);
            if (parentId.HasValue)
            {
                DbRows.Execute(mDbConnection, "INSERT INTO LocationsClosure (Ancestor, Descendant, Depth) " +
                                              "SELECT Ancestor, @id, Depth + 1 FROM LocationsClosure WHERE Descendant = @parent",
                    "@id", locationId, "@parent", parentId.Value);
            }
        }

        /// <summary>
        /// Moves the location with everything below it under the new parent.
        /// </summary>
        public void MoveLocation(int locationId, int newParentId)
        {
            DbRows.Execute(mDbConnection,
                "DELETE FROM LocationsClosure WHERE Descendant IN (SELECT Descendant FROM LocationsClosure WHERE Ancestor = @id) " +
                "AND Ancestor NOT IN (SELECT Descendant FROM LocationsClosure WHERE Ancestor = @id)", "@id", locationId);
            DbRows.Execute(mDbConnection,
                "INSERT INTO LocationsClosure (Ancestor, Descendant, Depth) SELECT a.Ancestor, d.Descendant, a.Depth + d.Depth + 1 " +
                "FROM LocationsClosure a INNER JOIN LocationsClosure d ON d.Ancestor = @id WHERE a.Descendant = @parent",
                "@id", locationId, "@parent", newParentId);
        }

        /// <summary>
        /// The administrative location of a location: the location itself when it is structural
        /// (organization down to areas, zones and work-in-process), else its closest structural
        /// ancestor; the location itself when it has none.
        /// </summary>
        public int GetAdminAncestorId(int locationId)
        {
            var id = DbRows.Scalar(mDbConnection,
                "SELECT TOP 1 lc.Ancestor FROM LocationsClosure lc INNER JOIN Locations l ON l.ID = lc.Ancestor " +
                "WHERE lc.Descendant = @id AND l.LocationType >= @first AND l.LocationType <= @last ORDER BY lc.Depth",
                "@id", locationId, "@first", LocationTypes.Organization, "@last", LocationTypes.Wip);
            return id == null ? locationId : Convert.ToInt32(id);
        }

        /// <summary>
        /// The location event logs name as the parent of an event at the location (ParentSourceID,
        /// ParentDestID): its administrative location.
        /// </summary>
        public int GetParentLocationLoggingForLocationId(int locationId) => GetAdminAncestorId(locationId);

        /// <summary>
        /// GetParentLocationLoggingForLocationId remembering each answer, for logging many events.
        /// </summary>
        public Func<int, int> GetParentLocationLoggingForLocationId_CachedGetter()
        {
            var cache = new Dictionary<int, int>();
            return locationId =>
            {
                if (!cache.TryGetValue(locationId, out int parentId))
                {
                    parentId = GetParentLocationLoggingForLocationId(locationId);
                    cache[locationId] = parentId;
                }
                return parentId;
            };
        }
    }

    /// <summary>
    /// Generic locations. A read-only instance refuses to write.
    /// </summary>
    public class LocationGenericDb
    {
        private readonly DbConnection mDbConnection;
        private readonly bool mReadOnly;

        public LocationGenericDb(DbConnection dbConnection, bool readOnly)
        {
            mDbConnection = dbConnection;
            mReadOnly = readOnly;
        }

        public WcfLocationGeneric GetById(int id) => new WcfLocationGenericGetter(mDbConnection).GetByPrimaryKey(id);

        public List<WcfLocationGeneric> GetListOfAll() => new WcfLocationGenericGetter(mDbConnection).GetAll();

        /// <summary>
        /// Inserts a new generic location (Id not positive) and sets its Id, or updates it.
        /// </summary>
        public void Save(WcfLocationGeneric generic)
        {
            Writable.CheckWritable(mReadOnly);
            if (generic.Id > 0)
                DbRows.Update(mDbConnection, "LocationsGeneric", generic);
            else
                generic.Id = DbRows.Insert(mDbConnection, "LocationsGeneric", generic);
        }
    }

    /// <summary>
    /// Location templates with their generic locations. A read-only instance refuses to write.
    /// </summary>
    public class LocationTemplateDb
    {
        private readonly DbConnection mDbConnection;
        private readonly bool mReadOnly;

        public LocationTemplateDb(DbConnection dbConnection, bool readOnly)
        {
            mDbConnection = dbConnection;
            mReadOnly = readOnly;
        }

        public WcfTemplateUpdate GetById(int id)
        {
            var template = Templates("ID = @id", "@id", id).FirstOrDefault();
            if (template != null)
            {
                template.Generics = new WcfLocationTemplateItemGetter(mDbConnection).FilterByTemplateId(id)
                    .Select(i => new WcfTemplateGenericJunction(i.GenericId, i.WorkOrderEnabled)).ToArray();
            }
            return template;
        }

        public List<WcfTemplateUpdate> GetListOfAllTemplatesOnly() => Templates(null);

        /// <summary>
        /// The locations built from a template: Id1 the location, Id2 its template.
        /// </summary>
        public List<WcfIdRelation> GetListOfAllLinksOnly() =>
            DbRows.Query<WcfIdRelation>(mDbConnection, "SELECT ID AS Id1, TemplateID AS Id2 FROM Locations WHERE TemplateID IS NOT NULL ORDER BY ID");

        /// <summary>
        /// Inserts (Id not positive, the new Id set on the template), updates or deletes the
        /// template and replaces its generic locations. A deleted template is taken off the
        /// locations built from it.
        /// </summary>
        public void Save(WcfTemplateUpdate template)
        {
            Writable.CheckWritable(mReadOnly);
            if (template.Id <= 0)
                template.Id = Convert.ToInt32(DbRows.Scalar(mDbConnection,
                    "INSERT INTO LocationTemplates (Name) VALUES (@name); SELECT CAST(SCOPE_IDENTITY() AS INT)", "@name", template.Name));
            else if (!template.Delete)
                DbRows.Execute(mDbConnection, "UPDATE LocationTemplates SET Name = @name WHERE ID = @id", "@name", template.Name, "@id", template.Id);
            DbRows.Delete(mDbConnection, "LocationTemplateItems", "TemplateID", template.Id);
            if (template.Delete)
            {
                DbRows.Execute(mDbConnection, "UPDATE Locations SET TemplateID = NULL WHERE TemplateID = @id", "@id", template.Id);
                DbRows.Delete(mDbConnection, "LocationTemplates", "ID", template.Id);
                return;
            }
            foreach (var generic in template.Generics ?? new WcfTemplateGenericJunction[0])
            {
                DbRows.InsertAll(mDbConnection, "LocationTemplateItems",
                    new LocationTemplateItem { TemplateId = template.Id, GenericId = generic.GenericId, WorkOrderEnabled = generic.WorkOrderEnabled });
            }
        }

        private List<WcfTemplateUpdate> Templates(string where, params object[] parameters) =>
            DbRows.Query<WcfTemplateUpdate>(mDbConnection, "SELECT ID, Name FROM LocationTemplates" + (where == null ? "" : " WHERE " + where) + " ORDER BY ID", parameters);
    }

    /// <summary>
    /// The contact employee of each location: Id1 the location, Id2 the employee.
    /// </summary>
    public class LocationsContactsDb
    {
        private readonly DbConnection mDbConnection;

        public LocationsContactsDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// -1 when the location has no contact.
        /// </summary>
        public int GetContactIdForLocationId(int locationId) =>
            DbRows.Values<int>(mDbConnection, "SELECT EmployeeID FROM LocationsContacts WHERE LocationID = @id", "@id", locationId).DefaultIfEmpty(-1).First();

        public List<WcfIdRelation> GetListOfAll() =>
            DbRows.Query<WcfIdRelation>(mDbConnection, "SELECT LocationID AS Id1, EmployeeID AS Id2 FROM LocationsContacts ORDER BY LocationID");

        public void SetContact(int locationId, int? employeeId)
        {
            DbRows.Delete(mDbConnection, "LocationsContacts", "LocationID", locationId);
            if (employeeId.HasValue)
                DbRows.Execute(mDbConnection, "INSERT INTO LocationsContacts (LocationID, EmployeeID) VALUES (@id, @employee)", "@id", locationId, "@employee", employeeId.Value);
        }
    }

    internal static class Writable
    {
        public static void CheckWritable(bool readOnly)
        {
            if (readOnly)
                throw new InvalidOperationException("This instance was opened read-only.");
        }
    }
}
