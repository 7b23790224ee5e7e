/*
 * Adds devices under a location with DeviceUpdater and reads them back through the getters, on a
 * database each test creates by name. Join applies one device update and returns the stored
 * device, so the tests get its database-assigned InventoryLocationId and ToolId. The first test
 * checks lookups and filters before and after the crib's inventory location is deactivated. The
 * second syncs one drawer's pockets twice and checks that the stored pockets and ROIs follow the
 * latest sync.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlDatabase.Getters;
using ToolControlDatabase.UpdateManagers;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Xunit;

namespace BackEnd.Tests.Locations
{
    public class DeviceTests
    {
        /// <summary>
        /// Goes through LocationDatabase.Run, so a validation error fails the test before anything
        /// is written. It then re-reads the device by serial number, because only the stored row
        /// carries the ids the database assigned.
        /// </summary>
        private static WcfDevice Join(DbConnection c, string serialNumber, int parentId)
        {
            LocationDatabase.Run(c, new DeviceUpdater(new WcfDeviceUpdate { Device = new WcfDevice { SerialNumber = serialNumber, SoftwareVersion = "9.6.6.0508" }, ParentLocationId = parentId },
                string.Empty, null, true));
            return new WcfDeviceGetter(c).GetByPrimaryKey(serialNumber);
        }

        [Fact]
        public void DeviceAddedUnderParentIsFoundBySerialNumberAndInventoryLocation()
        {
            using (var c = LocationDatabase.Create("DlLocationsDevice"))
            {
                // Save returns the update object, and the new area's Id is read from its Location
                // after the service updater has run.
                var area = LocationDatabase.Save(c, LocationTypes.Area, "Hangar", 1).Location.Id;
                var crib = Join(c, "Z24AA001", area);
                var box = Join(c, "T24CA007", area);

                var devices = new WcfDeviceGetter(c);
                Assert.Equal("Z24AA001", devices.GetByInventoryLocationId(crib.InventoryLocationId).SerialNumber);
                // Two devices under the same parent must still get different tools.
                Assert.NotEqual(crib.ToolId, box.ToolId);
                var location = new WcfLocationGetter(c).GetByPrimaryKey(crib.InventoryLocationId);
                // The Z-serial device's inventory location is a ToolCrib named after its serial
                // number.
                Assert.Equal((LocationTypes.ToolCrib, "Z24AA001"), (location.LocationType, location.Name));
                Assert.Equal(area, new WcfLocationGetter(c).GetByChildLocationId(box.InventoryLocationId).Id);
                // The expected order is T24CA007 then Z24AA001, and Assert.Equal on sequences
                // checks that order. The other arguments are 0, 10 and the area id, and the count
                // output is not checked.
                Assert.Equal(new[] { "T24CA007", "Z24AA001" }, devices.FilterBy(0, 10, out int count, area).Select(d => d.SerialNumber));
                // Only the crib device passes this filter, so the box device's location is not
                // counted here.
                Assert.Equal(new[] { "Z24AA001" }, devices.FilterByActiveToolCribs().Select(d => d.SerialNumber));

                // Deactivating the crib's location through a LocationUpdater is enough to drop
                // that device from both filters below.
                location.Deactivated = true;
                LocationDatabase.Run(c, new LocationUpdater(new WcfLocationUpdate { Location = location }, true, null));
                Assert.Empty(devices.FilterByActiveToolCribs());
                // The box device remains, so deactivating its location counts as a deactivated
                // tool for this filter.
                Assert.Equal(new[] { "T24CA007" }, devices.FilterByToolNotDeactivated().Select(d => d.SerialNumber));
            }
        }

        [Fact]
        public void DrawerSyncAddsPocketsAndReplacesThoseTheDeviceNoLongerHas()
        {
            using (var c = LocationDatabase.Create("DlLocationsDrawer"))
            {
                // Pockets and ROIs hang off the device's inventory location, not off its serial
                // number.
                var device = Join(c, "T24CA001", 1).InventoryLocationId;
                // A pocket id of 0 asks for a new pocket. Y, Width and Height are fixed, so X
                // alone tells the ROIs apart.
                WcfPocketSyncData Pocket(int id, int x) => new WcfPocketSyncData { Pocket = new WcfPocket { ID = id }, Roi = new WcfRoi { X = x, Y = 5, Width = 40, Height = 20 } };
                var sync = new WcfDeviceDrawerSyncInfo { DeviceLocationID = device, Drawer = 2, PocketInfo = new List<WcfPocketSyncData> { Pocket(0, 10), Pocket(0, 60) } };
                LocationDatabase.Run(c, new DeviceDrawerSyncUpdater(sync, true));

                var pockets = new WcfPocketGetter(c).FilterByDeviceLocation(device);
                // The expected ids come from the sync objects, whose ids started at 0. The
                // assertion therefore needs the updater to write the assigned pocket and ROI ids
                // back into them.
                Assert.Equal(sync.PocketInfo.Select(p => (p.Pocket.ID, 2, p.Roi.ID)), pockets.Select(p => (p.ID, p.Drawer, p.ROIID)));
                Assert.Equal(new[] { 10, 60 }, new WcfRoiGetter(c).FilterByLocationId(device).Select(r => r.X));

                // The first pocket's id is now the stored one, so passing it again marks that
                // pocket as kept.
                var kept = sync.PocketInfo[0].Pocket.ID;
                // The second sync keeps the first pocket, moving its X from 10 to 15. It omits the
                // X = 60 pocket and adds a new one at X = 90.
                var again = new WcfDeviceDrawerSyncInfo { DeviceLocationID = device, Drawer = 2, PocketInfo = new List<WcfPocketSyncData> { Pocket(kept, 15), Pocket(0, 90) } };
                LocationDatabase.Run(c, new DeviceDrawerSyncUpdater(again, true));

                // The dropped pocket is gone. The kept id comes first, followed by the id just
                // assigned to the new pocket.
                Assert.Equal(new[] { kept, again.PocketInfo[1].Pocket.ID }, new WcfPocketGetter(c).FilterByDeviceLocation(device).Select(p => p.ID));
                Assert.Equal(new[] { 15, 90 }, new WcfRoiGetter(c).FilterByLocationId(device).Select(r => r.X));
                // Exactly two ROIs remain in the whole database. The ROI of the dropped pocket was
                // removed, and the kept pocket's ROI did not leave a second copy.
                Assert.Equal(2, new WcfRoiGetter(c).GetAll().Count);
            }
        }
    }
}
