/*
 * Apply location, generic-location and template changes through AbstractDbUpdater, each supplying
 * its stored state, description, validation and write. LocationUpdater writes the Locations row
 * and the closure tree, then the contact and favourites. When a device location becomes
 * deactivated, it builds a ToolUpdater whose change logs are added through FurtherChangeLogs. Its
 * LogChanges then stamps the location's own logs with the location and its administrative parent.
 * The generic and template updaters read their previous state through read-only database objects
 * and write through writable ones.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.UpdateManagers
{
    /// <summary>
    /// Saves a location: a new one (Id not positive) is placed under ParentId, a stored one is
    /// moved when ParentId names another parent (with everything below it) and keeps its parent
    /// when ParentId is null; ParentId then holds the parent. Also saves the contact, and the
    /// favourites when given. A device location being deactivated takes its own tool with it, and
    /// with DeactivateToolsOfDeactivatedDevice the tools kept in it.
    /// </summary>
    public class LocationUpdater : AbstractDbUpdater<WcfLocationUpdate>
    {
        /// <summary>
        /// Used only to build the ToolUpdater for a deactivated device.
        /// </summary>
        private readonly IUserDefinedFieldCacheProvider mUdfCache;
        /// <summary>
        /// Stays null unless Write deactivated a device location, so FurtherChangeLogs then yields
        /// nothing.
        /// </summary>
        private ToolUpdater mToolUpdater;

        public LocationUpdater(WcfLocationUpdate update, bool checkDatabase, IUserDefinedFieldCacheProvider udfCache) : base(update, checkDatabase)
        {
            mUdfCache = udfCache;
        }

        protected override EventLogDataTypes DataType => EventLogDataTypes.Location;

        /// <summary>
        /// For a new location, Write stores the inserted ID on mUpdate.Location, so logging after
        /// Write sees the real ID.
        /// </summary>
        protected override int Id => mUpdate.Location.Id;

        /// <summary>
        /// Null for a new location, and also when a positive ID has no row. With mCheckDatabase,
        /// ValidateUpdate reports the missing row as StaleUpdate.
        /// </summary>
        protected override WcfLocationUpdate ReadStored(DbConnection dbConnection) =>
            mUpdate.Location?.Id > 0 ? new WcfLocationUpdateGetter(dbConnection).GetByPrimaryKey(mUpdate.Location.Id) : null;

        protected override string Describe(WcfLocationUpdate state)
        {
            var l = state.Location;
            return $"{l.LocationType} {l.DisplayName} [{l.Id}] parent={state.ParentId} tag={l.Tag} template={l.TemplateId} contact={l.ContactId} " +
                   $"notes={l.Notes}{(l.Deactivated ? " deactivated" : "")}";
        }

        protected override IEnumerable<ValidationError> ValidateUpdate(LogInfo logInfo)
        {
            var location = mUpdate.Location;
            // The last argument is true only when the update deactivates a device location.
            var errors = WcfLocationUpdateValidator.Validate(mUpdate, logInfo.DbConnection, mCheckDatabase, location != null && location.Deactivated && location.LocationType.IsDevice());
            // Database checks run only with mCheckDatabase and a location present.
            if (location == null || !mCheckDatabase)
                return errors;
            var getter = new WcfLocationGetter(logInfo.DbConnection);
            if (location.Id > 0 && getter.GetByPrimaryKey(location.Id) == null)
                errors.Add(new ValidationError(location.Id, ValidationErrorTypes.StaleUpdate, FieldTypes.SerialNumber, location.Id.ToString(), "no such location"));
            if (mUpdate.ParentId.HasValue)
            {
                var parent = getter.GetByPrimaryKey(mUpdate.ParentId.Value);
                // A missing parent and a disallowed parent type give the same Conflict error; the
                // message reads "a missing location" when the parent is null.
                if (parent == null || !location.LocationType.IsParentTypeValid(parent.LocationType))
                    errors.Add(new ValidationError(location.Id, ValidationErrorTypes.Conflict, FieldTypes.SerialNumber, mUpdate.ParentId.ToString(),
                        $"a {location.LocationType} location cannot be placed under {parent?.LocationType.ToString() ?? "a missing location"}"));
            }
            return errors;
        }

        protected override void Write(LogInfo logInfo)
        {
            var connection = logInfo.DbConnection;
            var location = mUpdate.Location;
            var tree = new LocationTreeDb(connection);
            // A null Previous is treated as a new location. Add runs first because AddLocation
            // needs the new ID for its closure rows.
            if (Previous == null)
            {
                location.Id = new LocationDb(connection).Add(location);
                tree.AddLocation(location.Id, mUpdate.ParentId);
            }
            else
            {
                new LocationDb(connection).Update(location);
                // A null ParentId keeps the stored parent and is filled from Previous, so later
                // logging shows it. Previous parent 5 with ParentId 7 calls MoveLocation(id, 7),
                // while ParentId 5 changes nothing in the tree.
                if (mUpdate.ParentId == null)
                    mUpdate.ParentId = Previous.ParentId;
                else if (mUpdate.ParentId != Previous.ParentId)
                    tree.MoveLocation(location.Id, mUpdate.ParentId.Value);
            }

            // For a new location, Previous is null, so the contact is written whenever ContactId
            // is set; a new location without a contact writes no row.
            if (Previous?.Location.ContactId != location.ContactId)
                new LocationsContactsDb(connection).SetContact(location.Id, location.ContactId);

            // Null favourites leave the stored ones as they are; an empty list clears them.
            // Distinct stops a repeated ID from inserting a duplicate row.
            if (mUpdate.LocationFavoriteIds != null)
            {
                DbRows.Delete(connection, "LocationsFavorites", "LocationID", location.Id);
                foreach (var favoriteId in mUpdate.LocationFavoriteIds.Distinct())
                    DbRows.Execute(connection, "INSERT INTO LocationsFavorites (LocationID, FavoriteID) VALUES (@id, @favorite)", "@id", location.Id, "@favorite", favoriteId);
            }

            // Only the change from stored-active to deactivated triggers this. For a new location,
            // Previous?.Location.Deactivated is null, and null == false is false.
            if (location.Deactivated && location.LocationType.IsDevice() && Previous?.Location.Deactivated == false)
                DeactivateDeviceTools(logInfo, location.Id);
        }

        private void DeactivateDeviceTools(LogInfo logInfo, int deviceLocationId)
        {
            var toolGetter = new WcfToolGetter(logInfo.DbConnection);
            // The tools kept in the device are included only when the update asks for it;
            // otherwise the list starts empty.
            var tools = mUpdate.DeactivateToolsOfDeactivatedDevice ? toolGetter.FilterByDeviceLocationId(deviceLocationId, false) : new List<WcfTool>();
            var ownToolId = new WcfDeviceGetter(logInfo.DbConnection).GetByInventoryLocationId(deviceLocationId)?.ToolId;
            // The device's own tool is looked up only when it is not already in the list.
            var ownTool = ownToolId.HasValue && tools.All(t => t.ID != ownToolId) ? toolGetter.GetByPrimaryKey(ownToolId.Value) : null;
            // An own tool that is already deactivated is not updated again.
            if (ownTool != null && !ownTool.Deactivated)
                tools.Add(ownTool);
            // Each tool is updated as a copy with Deactivated set, paired with its stored state as
            // the previous one. The ToolUpdater is built with checkDatabase false.
            mToolUpdater = new ToolUpdater(tools.Select(t => new ToolUpdater.UpdateAndPrevious(
                new WcfToolUpdate { ToolID = t.ID, Tool = new WcfTool(t) { Deactivated = true } }, t)).ToList(), mUdfCache, false);
            // Runs within the same LogInfo, so the tool writes share this location update's
            // connection.
            mToolUpdater.ManageUpdate(logInfo);
        }

        protected override IEnumerable<WcfEventLog> FurtherChangeLogs(LogInfo logInfo) => mToolUpdater?.LogChanges(logInfo) ?? Enumerable.Empty<WcfEventLog>();

        /// <summary>
        /// The location's events name it as their source, under its administrative location.
        /// </summary>
        public override List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            // The administrative parent is looked up once and applied to every location log. Logs
            // of other data types, such as tool logs, are left as they are.
            var logs = base.LogChanges(logInfo);
            var parent = new LocationTreeDb(logInfo.DbConnection).GetParentLocationLoggingForLocationId(Id);
            foreach (var log in logs.Where(l => l.DataType == DataType))
            {
                log.LocationSourceID = Id;
                log.ParentSourceID = parent;
            }
            return logs;
        }
    }

    public class LocationGenericUpdater : AbstractDbUpdater<WcfLocationGeneric>
    {
        public LocationGenericUpdater(WcfLocationGeneric update, bool checkDatabase) : base(update, checkDatabase)
        {
        }

        protected override EventLogDataTypes DataType => EventLogDataTypes.GenericLocation;

        protected override int Id => mUpdate.Id;

        /// <summary>
        /// A read-only LocationGenericDb is enough for reading the previous state.
        /// </summary>
        protected override WcfLocationGeneric ReadStored(DbConnection dbConnection) =>
            mUpdate.Id > 0 ? new LocationGenericDb(dbConnection, true).GetById(mUpdate.Id) : null;

        protected override string Describe(WcfLocationGeneric state) => $"{state.Name} [{state.Id}] {state.Types}{(state.Deactivated ? " deactivated" : "")}";

        protected override IEnumerable<ValidationError> ValidateUpdate(LogInfo logInfo)
        {
            // Only the name is checked; Types and Deactivated are accepted as given.
            if (string.IsNullOrWhiteSpace(mUpdate.Name))
                yield return new ValidationError(mUpdate.Id, ValidationErrorTypes.Required, FieldTypes.SerialNumber, mUpdate.Name, "a generic location needs a name");
        }

        /// <summary>
        /// Save inserts when Id is not positive and sets the new Id on mUpdate, otherwise it
        /// updates.
        /// </summary>
        protected override void Write(LogInfo logInfo) => new LocationGenericDb(logInfo.DbConnection, false).Save(mUpdate);
    }

    /// <summary>
    /// Saves or deletes a location template with its generic locations.
    /// </summary>
    public class LocationTemplateUpdater : AbstractDbUpdater<WcfTemplateUpdate>
    {
        public LocationTemplateUpdater(WcfTemplateUpdate update, bool checkDatabase) : base(update, checkDatabase)
        {
        }

        protected override EventLogDataTypes DataType => EventLogDataTypes.LocationTemplate;

        protected override int Id => mUpdate.Id;

        /// <summary>
        /// A template flagged Delete is reported to the base as a deletion.
        /// </summary>
        protected override bool IsDeleting => mUpdate.Delete;

        protected override WcfTemplateUpdate ReadStored(DbConnection dbConnection) =>
            mUpdate.Id > 0 ? new LocationTemplateDb(dbConnection, true).GetById(mUpdate.Id) : null;

        /// <summary>
        /// A template named Shelf with ID 3 and generics 4 (work order) and 9 is described as
        /// "Shelf [3]: 4 (work order), 9".
        /// </summary>
        protected override string Describe(WcfTemplateUpdate state) =>
            $"{state.Name} [{state.Id}]: " + string.Join(", ", (state.Generics ?? new WcfTemplateGenericJunction[0])
                .Select(g => g.GenericId + (g.WorkOrderEnabled ? " (work order)" : "")));

        protected override IEnumerable<ValidationError> ValidateUpdate(LogInfo logInfo)
        {
            // A deletion needs neither a name nor existing generic locations.
            if (mUpdate.Delete)
                yield break;
            if (string.IsNullOrWhiteSpace(mUpdate.Name))
                yield return new ValidationError(mUpdate.Id, ValidationErrorTypes.Required, FieldTypes.SerialNumber, mUpdate.Name, "a template needs a name");
            if (!mCheckDatabase)
                yield break;
            // All generic IDs are loaded once, and then each generic in the template is checked
            // against them; each missing one gives its own StaleUpdate error.
            var generics = new LocationGenericDb(logInfo.DbConnection, true).GetListOfAll().Select(g => g.Id).ToList();
            foreach (var missing in (mUpdate.Generics ?? new WcfTemplateGenericJunction[0]).Where(g => !generics.Contains(g.GenericId)))
                yield return new ValidationError(mUpdate.Id, ValidationErrorTypes.StaleUpdate, FieldTypes.SerialNumber, missing.GenericId.ToString(), "no such generic location");
        }

        /// <summary>
        /// Save handles insert, update and delete according to Id and Delete.
        /// </summary>
        protected override void Write(LogInfo logInfo) => new LocationTemplateDb(logInfo.DbConnection, false).Save(mUpdate);
    }
}
