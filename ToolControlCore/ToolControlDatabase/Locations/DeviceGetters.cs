using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Getters
{
    /// <summary>
    /// Devices. A device is keyed by its serial number and also identified by its inventory
    /// location (the int primary key here, as the REST API names devices).
    /// </summary>
    public class WcfDeviceGetter : AbstractPagedGetter<WcfDevice>
    {
        public WcfDeviceGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        protected override string SelectSql =>
            "SELECT d.SerialNumber, d.InventoryLocationID, d.ToolID, d.SoftwareVersion, d.LastConnect, d.DetectionTolerance FROM Devices d";

        protected override string PrimaryKeyColumn => "d.InventoryLocationID";

        protected override string DefaultOrderBy => "d.SerialNumber";

        public WcfDevice GetByPrimaryKey(string serialNumber) => Filter("d.SerialNumber = @serialNumber", "@serialNumber", serialNumber).FirstOrDefault();

        public WcfDevice GetByInventoryLocationId(int inventoryLocationId) => GetByPrimaryKey(inventoryLocationId);

        /// <summary>
        /// Tool cribs whose own tool is active (those counted against the licence).
        /// </summary>
        public List<WcfDevice> FilterByActiveToolCribs() =>
            Filter("d.InventoryLocationID IN (SELECT ID FROM Locations WHERE LocationType = @toolCrib) AND d.ToolID IN (SELECT ID FROM Tools WHERE Deactivated = @no)",
                "@toolCrib", LocationTypes.ToolCrib, "@no", false);

        public List<WcfDevice> FilterByToolNotDeactivated() => Filter("d.ToolID IN (SELECT ID FROM Tools WHERE Deactivated = @no)", "@no", false);

        /// <summary>
        /// One page of the devices at the location or below it.
        /// </summary>
        public List<WcfDevice> FilterBy(int offset, int limit, out int count, int locationId) =>
            Page(offset, limit, out count, "d.InventoryLocationID IN (SELECT Descendant FROM LocationsClosure WHERE Ancestor = @id)", "@id", locationId);
    }

    public class WcfPocketGetter : AbstractGetter<WcfPocket>
    {
        public WcfPocketGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        protected override string SelectSql => "SELECT ID, DeviceLocationID, Drawer, ROIID FROM Pockets";

        protected override string OrderBy => "ID";

        public List<WcfPocket> FilterByDeviceLocation(int deviceLocationId) => Filter("DeviceLocationID = @id", "@id", deviceLocationId);

        public List<WcfPocket> FilterByDeviceLocationAndDrawer(int deviceLocationId, int drawer) =>
            Filter("DeviceLocationID = @id AND Drawer = @drawer", "@id", deviceLocationId, "@drawer", drawer);
    }

    public class WcfRoiGetter : AbstractPagedGetter<WcfRoi>
    {
        public WcfRoiGetter(DbConnection dbConnection) : base(dbConnection)
        {
        }

        protected override string SelectSql => "SELECT ID, X, Y, Width, Height FROM Rois";

        protected override string DefaultOrderBy => "ID";

        /// <summary>
        /// The regions of the pockets of a device.
        /// </summary>
        public List<WcfRoi> FilterByLocationId(int deviceLocationId) =>
            Filter("ID IN (SELECT ROIID FROM Pockets WHERE DeviceLocationID = @id)", "@id", deviceLocationId);
    }
}
