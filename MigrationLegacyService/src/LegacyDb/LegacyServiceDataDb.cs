/*
 * Gathers a snapshot of the legacy tables into one LegacyServiceData object by running each table
 * loader in turn on a single shared SqlConnection. Each loader is created, used once for its
 * GetListOfAll call and then dropped inside Read. The caller owns the connection, so opening and
 * disposing it happen outside this class.
 */
using System.Data.SqlClient;
using MigrationLegacyService.LegacyClasses;

namespace MigrationLegacyService.LegacyDb
{
    public class LegacyServiceDataDb
    {
        /// <summary>
        /// This class never opens or closes the connection. The caller must open it before Read and
        /// remains responsible for disposing it.
        /// </summary>
        private readonly SqlConnection mDbConnection;

        public LegacyServiceDataDb(SqlConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// Object initializer assignments run in the order written, so the loaders run one after
        /// another from AdminProfileDb to ZoneDb on the same connection. If any query or conversion
        /// throws, the exception leaves Read and no LegacyServiceData is returned, not even a
        /// partial one.
        /// </summary>
        public LegacyServiceData Read()
        {
            return new LegacyServiceData
                   {
                       AdminProfileList = new AdminProfileDb(mDbConnection).GetListOfAll(),
                       ApplyToAllPartList = new ApplyToAllPartDb(mDbConnection).GetListOfAll(),
                       BoxList = new BoxDb(mDbConnection).GetListOfAll(),
                       BoxProfileList = new BoxProfileDb(mDbConnection).GetListOfAll(),
                       Box_GroupList = new Box_GroupDb(mDbConnection).GetListOfAll(),
                       Box_ParentLocationList = new Box_ParentLocationDb(mDbConnection).GetListOfAll(),
                       ChildLocationList = new ChildLocationDb(mDbConnection).GetListOfAll(),
                       CombinedMaintenanceList = new CombinedMaintenanceDb(mDbConnection).GetListOfAll(),
                       EmployeeList = new EmployeeDb(mDbConnection).GetListOfAll(),
                       Employee_BoxList = new Employee_BoxDb(mDbConnection).GetListOfAll(),
                       Employee_GroupList = new Employee_GroupDb(mDbConnection).GetListOfAll(),
                       GroupList = new GroupDb(mDbConnection).GetListOfAll(),
                       Group_ParentLocationList = new Group_ParentLocationDb(mDbConnection).GetListOfAll(),
                       LocalFileServerList = new LocalFileServerDb(mDbConnection).GetListOfAll(),
                       NotificationList = new NotificationDb(mDbConnection).GetListOfAll(),
                       ParameterList = new ParameterDb(mDbConnection).GetListOfAll(),
                       ParentLocationList = new ParentLocationDb(mDbConnection).GetListOfAll(),
                       ParentLocation_ChildLocationList = new ParentLocation_ChildLocationDb(mDbConnection).GetListOfAll(),
                       StatusTypeList = new StatusTypeDb(mDbConnection).GetListOfAll(),
                       ToolOriginalPartNumberList = new ToolOriginalPartNumberDb(mDbConnection).GetListOfAll(),
                       UserDomainList = new UserDomainDb(mDbConnection).GetListOfAll(),
                       ZoneList = new ZoneDb(mDbConnection).GetListOfAll()
                   };
        }
    }
}
