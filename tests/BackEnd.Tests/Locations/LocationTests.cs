/*
 * Builds a location tree on a fresh database and checks ancestor queries, the applied config, the
 * event log and the tree links after a subtree is moved. LocationDatabase creates the database
 * through DbUpdater, runs any update manager only after asserting Validate returned no errors, and
 * saves locations through the service-level LocationServiceUpdater. The test saves plant, hangar
 * and bay in a chain under location 1. It then moves hangar under a new office and checks the
 * ancestor links of everything below it.
 */
using System;
using System.Data.Common;
using System.Linq;
using BackEnd.Tests.Database;
using ToolControlDatabase;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlDatabase.UpdateManagers;
using ToolControlService.UpdateManagers;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Xunit;

namespace BackEnd.Tests.Locations
{
    /// <summary>
    /// A database of the test's own, made by DbUpdater on the SQL Server stand-in.
    /// </summary>
    internal static class LocationDatabase
    {
        /// <summary>
        /// The database must exist before DbUpdater connects to build its schema. The open
        /// connection is returned, and the caller disposes it.
        /// </summary>
        public static DbConnection Create(string name)
        {
            StandIn.NewDatabase(name);
            new DbUpdater(DalFactory.CreateSqlDatabaseConnectionString(StandIn.Server, name, "sa", StandIn.SaPassword)).DbUpdate();
            return StandIn.Open(name);
        }

        public static void Run(DbConnection connection, IDbUpdateManager updater)
        {
            // Validate and ManageUpdate get the same LogInfo, so both steps see one connection and
            // one timestamp.
            var logInfo = new LogInfo(connection, 1, DateTime.UtcNow);
            // Asserting no validation errors first stops the test before ManageUpdate can write
            // anything from an invalid update.
            Assert.Empty(updater.Validate(logInfo));
            updater.ManageUpdate(logInfo);
        }

        /// <summary>
        /// Through the service's own updater, with its event logs and pending updates.
        /// </summary>
        public static WcfLocationUpdate Save(DbConnection connection, LocationTypes type, string name, int? parentId)
        {
            // parentId may be null, and it goes straight into the update's ParentId.
            var update = new WcfLocationUpdate { Location = new WcfLocation(type) { Name = name }, ParentId = parentId };
            var updater = new LocationServiceUpdater(update, null);
            var logInfo = new LogInfo(connection, 1, DateTime.UtcNow);
            Assert.Empty(updater.Validate(logInfo));
            updater.ManageUpdate(logInfo);
            // The caller reads Location.Id from this object after ManageUpdate, which is how the
            // tests learn each new location's id.
            return update;
        }
    }

    public class LocationTests
    {
        [Fact]
        public void LocationSavedUnderParentIsFoundByItsAncestorsAndMovesWithItsSubtree()
        {
            using (var c = LocationDatabase.Create("DlLocationsTree"))
            {
                var plant = LocationDatabase.Save(c, LocationTypes.Company, "Plant", 1).Location.Id;
                var hangar = LocationDatabase.Save(c, LocationTypes.Area, "Hangar", plant).Location.Id;
                var bay = LocationDatabase.Save(c, LocationTypes.Area, "Bay", hangar).Location.Id;
                var getter = new WcfLocationGetter(c);

                // All three new locations are descendants of location 1, deepest first: bay, then
                // hangar, then plant. With false, location 1 itself is not listed.
                Assert.Equal(new[] { bay, hangar, plant }, getter.FilterByAncestorLocationIdOrderedByDescDepth(1, false).Select(l => l.Id));
                // From hangar only bay is returned, and hangar itself is again excluded.
                Assert.Equal(new[] { bay }, getter.FilterByAncestorLocationIdOrderedByDescDepth(hangar, false).Select(l => l.Id));
                Assert.Equal(hangar, getter.GetByChildLocationId(bay).Id);
                // No config is saved on plant, hangar or bay here, and the config applied to bay
                // is location 1's.
                Assert.Equal(1, new WcfConfigGetter(c).GetAppliedConfigForLocationId(bay).LocationId);
                // The service updater logged bay's own creation: the row's source location and
                // data id are both bay, and its DataType is Location.
                Assert.Equal((int)EventLogDataTypes.Location, Convert.ToInt32(DbRows.Scalar(c, "SELECT DataType FROM EventLog WHERE LocationSourceID = @bay AND DataIDIs = @bay", "@bay", bay)));

                var office = LocationDatabase.Save(c, LocationTypes.Department, "Office", 1).Location.Id;
                // The stored update for hangar is reloaded and only its ParentId is changed, so
                // the move goes through the plain LocationUpdater.
                var move = new WcfLocationUpdateGetter(c).GetByPrimaryKey(hangar);
                move.ParentId = office;
                LocationDatabase.Run(c, new LocationUpdater(move, true, null));

                // Bay came along with hangar, so office's descendants are now bay then hangar.
                Assert.Equal(new[] { bay, hangar }, getter.FilterByAncestorLocationIdOrderedByDescDepth(office, false).Select(l => l.Id));
                // Plant has no descendants left once hangar's subtree moved away.
                Assert.Empty(getter.FilterByAncestorLocationIdOrderedByDescDepth(plant, false));
                var bayAncestors = new LocationTreeDb(c).GetCompleteLinkList().Where(l => l.DescendantId == bay).OrderBy(l => l.Depth);
                // The link list has one row per ancestor of bay, at its distance. Bay is its own
                // ancestor at 0, hangar at 1, office at 2 and root 1 at 3, so no link to plant
                // remains.
                Assert.Equal(new[] { (bay, 0), (hangar, 1), (office, 2), (1, 3) }, bayAncestors.Select(l => (l.AncestorId, l.Depth)));
                // With true, office itself is listed. Hangar and bay are excluded as office's
                // descendants, and 1, plant and office remain.
                Assert.Equal(new[] { 1, plant, office }, getter.FilterByNotDescendantOfLocationId(office, true).Select(l => l.Id));
            }
        }
    }
}
