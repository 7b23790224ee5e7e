/*
 * Gathers legacy records under a ServiceName, with one List field for every record class in
 * LegacyClasses except IdMapping. The element types match what the Db readers' GetListOfAll
 * methods return. The members are public fields, not properties.
 */
using System.Collections.Generic;

namespace MigrationLegacyService.LegacyClasses
{
    public class LegacyServiceData
    {
        public string ServiceName;
		/// <summary>
		/// Each list field starts as null, not empty, until code assigns it, so check for null
		/// before iterating.
		/// </summary>
		public List<AdminProfile> AdminProfileList;
        public List<ApplyToAllPart> ApplyToAllPartList;
        public List<Box> BoxList;
        public List<Box_Group> Box_GroupList;
        public List<Box_ParentLocation> Box_ParentLocationList;
        public List<BoxProfile> BoxProfileList;
        public List<ChildLocation> ChildLocationList;
        public List<CombinedMaintenance> CombinedMaintenanceList;
        public List<Employee> EmployeeList;
        public List<Employee_Box> Employee_BoxList;
        public List<Group> GroupList;

        public List<Employee_Group> Employee_GroupList;
        public List<Group_ParentLocation> Group_ParentLocationList;
        public List<LocalFileServer> LocalFileServerList;
        public List<Notification> NotificationList;
        public List<Parameter> ParameterList;
        public List<ParentLocation> ParentLocationList;
        public List<ParentLocation_ChildLocation> ParentLocation_ChildLocationList;
        public List<StatusType> StatusTypeList;
        public List<ToolOriginalPartNumber> ToolOriginalPartNumberList;
        public List<UserDomain> UserDomainList;
        public List<Zone> ZoneList;
	}
}
