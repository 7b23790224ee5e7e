using System;
using System.ServiceModel;

namespace ToolControlService.LegacyWebService
{
    /// <summary>
    /// Each change operation comes as an employee id, an employee number and an anonymous variant
    /// that takes no user.
    /// </summary>
    [ServiceContract]
    public interface IL5CommunicationService
    {
        /// <summary>
        /// Returns the server software version as text.
        /// </summary>
        [OperationContract]
        string GetSoftwareVersion();

        // Gets a list of the box serial numbers in the system
        [OperationContract]
        string[] GetBoxSerialNumbersInSystem();

        // Gets the box object of the specified serial number
        [OperationContract]
        AtcBox GetBoxFromSerialNumber(string serialNumber);

        // Gets a list of the box ids in the system
        [OperationContract]
        string[] GetBoxIdsInSystem();

        // Gets the box object of the specified box id
        [OperationContract]
        AtcBox GetBoxFromBoxId(string boxId);

        // Gets a list of all tools in a box
        [OperationContract]
        AtcTool[] GetToolsInBox(string serialNumber);

        // Gets a list of all tools in a box
        [OperationContract]
        AtcTool[] GetToolsInBoxForBoxId(string boxId);

        // Creates or modifies a tool in the database
        [OperationContract]
        bool UpdateTool(AtcTool tool, int atcEmployeeId);

        // Creates or modifies a tool in the database
        [OperationContract]
        bool UpdateToolByEmployeeNumber(AtcTool tool, string employeeNumber);

        // Creates or modifies a tool in the database (anonymous user)
        [OperationContract]
        bool AnonymousUpdateTool(AtcTool tool);

        // Changes the status of a tool in the specified box
        [OperationContract]
        bool SetToolStatus(int toolId, string serialNumber, int atcEmployeeId, int statusId);

        // Changes the status of a tool in the specified box
        [OperationContract]
        bool SetToolStatusByEmployeeNumber(int toolId, string boxId, string employeeNumber, int statusId);

        // Changes the status of a tool in the specified box (anonymous user)
        [OperationContract]
        bool AnonymousSetToolStatus(int toolId, string serialNumber, int statusId);

        // Removes the status of a tool in the specified box
        [OperationContract]
        bool RemoveToolStatus(int toolId, string serialNumber, int atcEmployeeId, int statusId);

        // Removes the status of a tool in the specified box by employee number
        [OperationContract]
        bool RemoveToolStatusByEmployeeNumber(int toolId, string boxId, string employeeNumber, int statusId);

        // Removes the status of a tool in the specified box (anonymous user)
        [OperationContract]
        bool AnonymousRemoveToolStatus(int toolId, string serialNumber, int statusId);

        // Gets the tool object for a specific tool id and serial number
        [OperationContract]
        AtcTool GetTool(int toolId, string serialNumber);

        // Gets the tool object for a specific tool id and box id
        [OperationContract]
        AtcTool GetToolByBoxId(int toolId, string boxId);

        // Gets all tools of a given part number
        [OperationContract]
        AtcTool[] GetToolsByPartNumber(string partNumber, bool includeDeactivated);

        // Gets the names of the user defined tool fields
        [OperationContract]
        string[] GetUserDefinedToolFields();

        // Gets a list of tools issued to this box
        [OperationContract]
        AtcIssuedTool[] GetIssuedTools(string serialNumber);

        // Gets a list of tools issued to this box
        [OperationContract]
        AtcIssuedTool[] GetIssuedToolsByBoxId(string boxId);

        // Gets an enumeration of the misc system parameters
        [OperationContract]
        AtcEnum[] GetAtcSystemBooleanParametersEnum();

        // Gets the value for a misc boolean parameter
        [OperationContract]
        AtcSystemParameter GetAtcSystemParameter(int atcSystemParameter);

        // Sets the value for a misc boolean parameter
        [OperationContract]
        bool SetAtcSystemBooleanParameter(int atcSystemParameter, bool value, int employeeId);

        // Sets the value for a misc boolean parameter (anonymous user)
        [OperationContract]
        bool AnonymousSetAtcSystemBooleanParameter(int atcSystemParameter, bool value);

        // Changes the custodian of a tool
        [OperationContract]
        bool ChangeToolCustody(int toolId, string serialNumber, int newCustodianEmployeeId, int employeeId);

        // Changes the custodian of a tool (anonymous user)
        [OperationContract]
        bool AnonymousChangeToolCustody(int toolId, string serialNumber, int newCustodianEmployeeId);

        // Gets the list of employees
        [OperationContract]
        AtcEmployee[] GetEmployees(bool getDeactivated);

        // Gets an employee by id
        [OperationContract]
        AtcEmployee GetEmployee(int employeeId);

        // Gets an employee by employee number
        [OperationContract]
        AtcEmployee GetEmployeeByEmployeeNumber(string employeeNumber);

        // Updates the specified employee
        [OperationContract]
        bool UpdateEmployee(AtcEmployee employee, int atcEmployeeId);

        // Updates the specified employee
        [OperationContract]
        bool UpdateEmployeeByEmployeeNumber(AtcEmployee employee, string employeeNumber);

        // Updates the specified employee (anonymous user)
        [OperationContract]
        bool AnonymousUpdateEmployee(AtcEmployee employee);

        // Adds a new employee to the database (This can be used to sync employees from an LDAP service)
        [OperationContract]
        AtcEmployee[] AddEmployees(AtcEmployee[] employees, int atcEmployeeId);

        // Adds a new employee to the database (This can be used to sync employees from an LDAP service)
        [OperationContract]
        AtcEmployee[] AddEmployeesByEmployeeNumber(AtcEmployee[] employees, string employeeNumber);

        // Adds a new employee to the database (This can be used to sync employees from an LDAP service) (anonymous user)
        [OperationContract]
        AtcEmployee[] AnonymousAddEmployees(AtcEmployee[] employees);

        // Gets the dispense screen configurations for each employee
        [OperationContract]
        AtcEmployeeBoxProfileData[] GetEmployeeBoxProfiles(AtcEmployeeBoxProfileData filter);

        // Gets the common dispense screen configurations for each employee
        [OperationContract]
        AtcEmployeeBoxProfileCommonData[] GetEmployeeBoxCommonProfiles(AtcEmployeeBoxProfileCommonData filter);

        // Updates the dispense screen configuration for an employee / box combo
        [OperationContract]
        bool UpdateEmployeeBoxProfile(UpdateAtcEmployeeBoxProfileData[] data, int atcEmployeeId);

        // Updates the dispense screen configuration for an employee / box combo (anonymous user)
        [OperationContract]
        bool AnonymousUpdateEmployeeBoxProfile(UpdateAtcEmployeeBoxProfileData[] data);

        // Updates the common dispense screen configuration for an employee
        [OperationContract]
        bool UpdateEmployeeBoxProfileCommonData(UpdateAtcEmployeeBoxProfileCommonData[] data, int atcEmployeeId);

        // Updates the common dispense screen configuration for an employee (anonymous user)
        [OperationContract]
        bool AnonymousUpdateEmployeeBoxProfileCommonData(UpdateAtcEmployeeBoxProfileCommonData[] data);

        // Gets the list of locations
        [OperationContract]
        AtcParentLocation[] GetParentLocations();

        // Updates the specified location
        [OperationContract]
        bool UpdateParentLocation(AtcParentLocation location, int atcEmployeeId);

        // Updates the specified location
        [OperationContract]
        bool UpdateParentLocationByEmployeeNumber(AtcParentLocation location, string employeeNumber);

        // Updates the specified location (anonymous user)
        [OperationContract]
        bool AnonymousUpdateParentLocation(AtcParentLocation location);

        // Adds a new location
        [OperationContract]
        AtcParentLocation[] AddParentLocations(AtcParentLocation[] locations, int atcEmployeeId);

        // Adds a new location
        [OperationContract]
        AtcParentLocation[] AddParentLocationsByEmployeeNumber(AtcParentLocation[] locations, string employeeNumber);

        // Adds a new location (anonymous user)
        [OperationContract]
        AtcParentLocation[] AnonymousAddParentLocations(AtcParentLocation[] locations);

        // Gets the list of locations
        [OperationContract]
        AtcChildLocation[] GetChildLocations();

        // Updates the specified location
        [OperationContract]
        bool UpdateChildLocation(AtcChildLocation location, int atcEmployeeId);

        // Updates the specified location
        [OperationContract]
        bool UpdateChildLocationByEmployeeNumber(AtcChildLocation location, string employeeNumber);

        // Updates the specified location (anonymous user)
        [OperationContract]
        bool AnonymousUpdateChildLocation(AtcChildLocation location);

        // Adds a new location
        [OperationContract]
        AtcChildLocation[] AddChildLocations(AtcChildLocation[] locations, int atcEmployeeId);

        // Adds a new location
        [OperationContract]
        AtcChildLocation[] AddChildLocationsByEmployeeNumber(AtcChildLocation[] locations, string employeeNumber);

        // Adds a new location (anonymous user)
        [OperationContract]
        AtcChildLocation[] AnonymousAddChildLocations(AtcChildLocation[] locations);

        // Gets the enumeration of log action ids
        [OperationContract]
        AtcEnum[] GetLogActionsEnum();

        // Gets the enumeration of log tool status ids
        [OperationContract]
        AtcEnum[] GetLogToolStatusEnum();

        // Gets the list of custom tool statuses
        [OperationContract]
        AtcStatus[] GetCustomToolStatuses();

        // Gets a list of log events using indexes for the start and end points
        [OperationContract]
        AtcLogEvent[] GetLogEvents(int fromIndex, int toIndex);

        // Gets a filtered list of log events using indexes for the start and end points
        [OperationContract]
        AtcLogEvent[] GetFilteredLogEvents(int fromIndex, int toIndex, int[] filter);

        // Gets a list of log events using datetimes for the start and end points
        [OperationContract]
        AtcLogEvent[] GetLogEventsByDate(DateTime fromDate, DateTime toDate);

        // Gets a filtered list of log events using datetimes for the start and end points
        [OperationContract]
        AtcLogEvent[] GetFilteredLogEventsByDate(DateTime fromDate, DateTime toDate, int[] filter);

        // Gets a list of log events using datetimes in UTC for the start and end points
        [OperationContract]
        AtcLogEvent[] GetLogEventsByUtcDates(DateTime fromDate, DateTime toDate);

        // Gets a filtered list of log events using datetimes in UTC for the start and end points
        [OperationContract]
        AtcLogEvent[] GetFilteredLogEventsByUtcDates(DateTime fromDate, DateTime toDate, int[] filter);
    }
}
