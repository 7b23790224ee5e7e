/*
 * Exposes tool-control data (boxes, tools, employees, event logs) to an older web-service
 * interface, and writes tool and employee changes through the newer service layer. Each public
 * call logs the request, opens its own database connection, maps results between the older Atc*
 * types and the Wcf* types, and turns any exception into a logged error with a null or false
 * return. The static Mediator supplies the connection string and the user-defined field cache, so
 * it must be assigned before the first instance is built. Writes made without a caller identity
 * are attributed to the employee loaded in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Transactions;
using Common;
using ToolControlSystem;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using ToolControlDatabase.Update;
using ToolControlDatabase.Getters;
using ToolControlDatabase;

namespace ToolControlService.LegacyWebService
{
    /// <summary>
    /// Request handler whose public methods never let exceptions escape on the usual path; failure
    /// shows up only as null, false or an empty result plus a log entry.
    /// </summary>
    public class ExternalCommunicationService
    {
        /// <summary>
        /// Shared by every instance; GetSqlConnection, GetServiceDataAdapterLibrary and the
        /// master-tool update all read it, so it must be set before construction.
        /// </summary>
        public static Mediator Mediator;
        /// <summary>
        /// Employee number of the account that anonymous updates act as; it is looked up in the
        /// constructor and again by AnonymousAddEmployees.
        /// </summary>
        const string WEB_SERVICE = "WebService";

        /// <summary>
        /// Acting identity for AnonymousUpdateTool and AnonymousUpdateEmployee; if the lookup found
        /// no such employee, those calls throw inside their try and return false.
        /// </summary>
        readonly AtcEmployee mWebServiceEmployee;

        /// <summary>
        /// Service parameter value written to a master tool's ReturnVerify when a tool requires
        /// verification.
        /// </summary>
        private readonly int mVerificationRequiredId;
        /// <summary>
        /// Maintenance type id used for calibration due-date entries built in BaseUpdateTool.
        /// </summary>
        private readonly int mCalibrationMaintenanceId;
        private readonly int mInspectionMaintenanceId;
        /// <summary>
        /// Loads the values that later update calls depend on, using one connection that is
        /// disposed before the constructor returns.
        /// </summary>
        public ExternalCommunicationService()
        {
            using (DbConnection dbConnection = GetSqlConnection())
            {
                var serviceDataAdapterLibrary = new WebServiceDb(dbConnection);
                mWebServiceEmployee = serviceDataAdapterLibrary.GetEmployeeByEmployeeNumber(WEB_SERVICE);

                // get our required data for future calls
                var serviceDb = new ServiceParametersDb(dbConnection);
                // The .Value calls throw when a parameter has no long value, so construction fails
                // rather than leaving an id unset.
                mVerificationRequiredId = serviceDb.Get(ToolControlSystem.Enums.ParameterNamesService.VerificationRequired).ValueLong.Value;
                mCalibrationMaintenanceId = serviceDb.Get(ToolControlSystem.Enums.ParameterNamesService.CalibrationMaintenance).ValueLong.Value;
                mInspectionMaintenanceId = serviceDb.Get(ToolControlSystem.Enums.ParameterNamesService.InspectionMaintenance).ValueLong.Value;
            }
        }

        /// <summary>
        /// Find out what the version of software is on the WS
        /// </summary>
        public string GetSoftwareVersion()
        {
            Log.Write("WS: Got request for software version.");
            // Fixed literal; nothing is read from the assembly or the database.
            return "9.6.6.0508";
        }

        /// <summary>
        /// get box serial numbers
        /// </summary>
        public string[] GetBoxSerialNumbersInSystem()
        {
            Log.Write("WS: Got request to get serial numbers of the boxes in the system.");
            try
            {
                using (var dal = GetServiceDataAdapterLibrary())
                {
                    // The using block disposes the adapter before the array reaches the caller, so
                    // the array must not depend on the open connection.
                    return dal.GetDeviceSerialNumbersInSystem();
                }
            }
            catch (Exception e)
            {
                Log.Write(Log.Type.ERROR, "WS: Failed to get box serial numbers in the system. {0}", e);
            }
            // Reached only after an exception, so callers cannot tell a failure apart from a
            // missing result.
            return null;
        }

        /// <summary>
        /// Looks up one box by serial number; an unknown serial and a database error both come back
        /// as null.
        /// </summary>
        public AtcBox GetBoxFromSerialNumber(string serialNumber)
        {
            Log.Write("WS: Got request for box from serial number {0}.", serialNumber);
            try
            {
                using (var dal = GetServiceDataAdapterLibrary())
                {
                    var box = dal.GetDeviceFromSerialNumber(serialNumber);
                    // Logged as an error so that a bad serial number shows in the log even though
                    // the caller only sees null.
                    if (box == null)
                    {
                        Log.Write(Log.Type.ERROR, "WS: serialNumber was not a valid box in the system. {0}", serialNumber);
                        return null;
                    }
                    return box;
                }
            }
            catch (Exception e)
            {
                Log.Write(Log.Type.ERROR, "WS: Failed to get box from serial number. {0}", e);
            }
            return null;
        }

        public string[] GetBoxIdsInSystem()
        {
            Log.Write("WS: Got request to get the box IDs of the boxes in the system.");
            try
            {
                using (var dal = GetServiceDataAdapterLibrary())
                {
                    return dal.GetDeviceIdsInSystem();
                }
            }
            catch (Exception e)
            {
                Log.Write(Log.Type.ERROR, "WS: Failed to get box IDs in the system. {0}", e);
            }
            return null;
        }

        public AtcBox GetBoxFromBoxId(string boxId)
        {
            Log.Write("WS: Got request for box from box ID {0}.", boxId);
            try
            {
                using (var dal = GetServiceDataAdapterLibrary())
                {
                    return dal.GetDeviceFromId(boxId);
                }
            }
            catch (Exception e)
            {
                Log.Write(Log.Type.ERROR, "WS: Failed to get box from boxId. {0}", e);
            }
            return null;
        }

        /// <summary>
        /// Returns the active tools in the box with this serial number.
        /// </summary>
        public AtcTool[] GetToolsInBox(string serialNumber)
        {
            Log.Write("WS: Got request for tools in box {0}", serialNumber);
            try
            {
                using (var dal = GetServiceDataAdapterLibrary())
                {
                    var tools = dal.GetToolsInDeviceFromSerialNumber(serialNumber);
                    // A box that exists but holds no tools is treated the same as an unknown
                    // serial and returns null, not an empty array.
                    if (tools == null || tools.Count == 0)
                    {
                        Log.Write(Log.Type.ERROR, "WS: serialNumber was not a valid box in the system. {0}", serialNumber);
                        return null;
                    }
                    // Deactivated tools are dropped after the emptiness check, so a box whose
                    // tools are all deactivated returns an empty array rather than null.
                    return tools.Where(x => !x.Deactivated).ToArray();
                }
            }
            catch (Exception e)
            {
                Log.Write(Log.Type.ERROR, "WS: Failed to get the tools in a box. {0}", e);
            }
            return null;
        }

        /// <summary>
        /// Same result as GetToolsInBox, reached by first translating the box ID into its serial
        /// number on the same adapter.
        /// </summary>
        public AtcTool[] GetToolsInBoxForBoxId(string boxId)
        {
            Log.Write("WS: Got request for tools in box {0}", boxId);
            try
            {
                using (var dal = GetServiceDataAdapterLibrary())
                {
                    var serialNumber = dal.GetSerialNumberFromId(boxId);
                    // A box ID with no matching serial stops here, before any tool query runs.
                    if (serialNumber == null)
                    {
                        Log.Write(Log.Type.ERROR, "WS: box ID was not a valid box in the system. {0}", boxId);
                        return null;
                    }
                    var tools = dal.GetToolsInDeviceFromSerialNumber(serialNumber);
                    if (tools == null || tools.Count == 0)
                    {
                        Log.Write(Log.Type.ERROR, "WS: serialNumber was not a valid box in the system. {0}", serialNumber);
                        return null;
                    }
                    return tools.Where(x => !x.Deactivated).ToArray();
                }
            }
            catch (Exception e)
            {
                Log.Write(Log.Type.ERROR, "WS: Failed to get the tools in a box from box ID. {0}", e);
            }
            return null;
        }

        /// <summary>
        /// Updates a tool using the constructor's web-service employee as the acting user.
        /// </summary>
        public bool AnonymousUpdateTool(AtcTool tool)
        {
            try
            {
                if (tool == null)
                {
                    Log.Write("AnonymousUpdateTool received a null value for tool!");
                    return false;
                }
                // Here tool is non-null, so the catch below can call tool.LogInfo().
                Log.Write(string.Format("WS: Got request to update tool {0}/{1} anonymously", tool.ToolId, tool.SerialNumber));
                return BaseUpdateTool(tool, mWebServiceEmployee.EmployeeId);

            }
            catch (Exception e)
            {
                Log.Write(string.Format("WS: AnonymousUpdateTool failed! {0} {1}", tool.LogInfo(), e));
            }
            // Runs only when the try block threw, after the catch has logged the exception.
            Log.Write(Log.Type.ERROR, "WS: Failed to get web service employee ID for anonymous tool update!");
            return false;
        }

        /// <summary>
        /// Applies the differences between the stored tool and the supplied one, inside a
        /// transaction on one connection. Changes to name, part number or the verification flag go
        /// to the master tool. User-defined values and maintenance due dates go into a single tool
        /// change passed to SystemService. Returns false for a missing or deactivated tool and for
        /// any exception.
        /// </summary>
        private bool BaseUpdateTool(AtcTool tool, int atcEmployeeId)
        {
            try
            {
                using (var dbConnection = GetSqlConnection())
                {
                    var dal = new WebServiceDb(dbConnection);

                    if (tool == null)
                    {
                        Log.Write(Log.Type.ERROR, "WS: Invalid tool indentifier.");
                        return false;
                    }
                    // Both views of the same tool are read before the transaction: oldTool for
                    // comparing fields, wcfTool as the record that gets changed and sent.
                    var oldTool = dal.GetTool(tool.ToolId, tool.SerialNumber);
                    var wcfTool = new ToolControlDatabase.Getters.WcfToolGetter(dbConnection).GetByLegacyId(tool.ToolId, tool.SerialNumber);
                    if (oldTool == null)
                    {
                        Log.Write(Log.Type.ERROR, "WS: Tool not in the system! {0}/{1}", tool.ToolId, tool.SerialNumber);
                        return false;
                    }
                    // Deactivated tools are refused before any write starts.
                    if (oldTool.Deactivated)
                    {
                        Log.Write("WS: User tried to update a deactivated tool.");
                        return false;
                    }

                    using (var transaction = new TransactionScope())
                    {
                        // The connection was opened before the scope was created, so it is
                        // enlisted by hand; without this its commands would run outside the
                        // transaction.
                        dbConnection.EnlistTransaction(Transaction.Current);

                        // These three fields live on the master tool, so changing any of them
                        // rewrites the shared master record, not just this tool.
                        if (oldTool.PartNumber != tool.PartNumber || oldTool.ToolName != tool.ToolName || oldTool.VerificationRequired != tool.VerificationRequired)
                        {
                            //We need to update this via a Master Tool update
                            var masterDb = new MasterToolDb(dbConnection, true, Mediator.UserDefinedFieldCache);
                            var masterTool = new WcfMasterToolGetter(dbConnection).GetByPrimaryKey(wcfTool.MasterToolID);

                            masterTool.PartNumber = tool.PartNumber;
                            masterTool.Description = tool.ToolName;
                            // Verification is stored as a reference to the parameter id loaded in
                            // the constructor; clearing the flag writes null.
                            masterTool.ReturnVerify = (tool.VerificationRequired)
                                                          ? (int?)mVerificationRequiredId
                                                          : null;

                            masterDb.Update(masterTool);
                        }

                        // Carries wcfTool.ID; the null arguments are left unset here, and only
                        // ToolChange and possibly ToolMaintenanceChanges are filled in below.
                        var toolChangeUpdate = new WcfToolChangeUpdate(wcfTool.ID, null, null, null, null, null, null, null);

                        ServiceParametersDb serviceDb = new ServiceParametersDb(dbConnection);

                        // Only the first two titles are used. The loop indexes [0] and [1]
                        // directly, so with fewer than two titles it throws and the update returns
                        // false.
                        string[] userDefinedFields = serviceDb.GetUserDefinedFieldTitles();

                        // A value is matched by label against the titles. For example, with titles
                        // {"Owner", "Bin"}, a field labelled "Bin" with value "7" sets User02 to
                        // "7". Labels that match neither title are ignored.
                        foreach (AtcUserDefinedField userDefinedField in tool.UserDefinedFields)
                        {
                            if (userDefinedField.UserDefinedLabel != null && userDefinedField.UserDefinedLabel == userDefinedFields[0])
                            {
                                wcfTool.User01 = userDefinedField.UserDefinedValue;
                            }
                            if (userDefinedField.UserDefinedLabel != null && userDefinedField.UserDefinedLabel == userDefinedFields[1])
                            {
                                wcfTool.User02 = userDefinedField.UserDefinedValue;
                            }
                        }

                        toolChangeUpdate.ToolChange = wcfTool;

                        // Maintenance is sent only if at least one due date changed. When that
                        // happens, every due date that has a value gets an entry, including one
                        // that did not change.
                        if (oldTool.CalibrationDueDate != tool.CalibrationDueDate || oldTool.InspectionDueDate != tool.InspectionDueDate)
                        {
                            var maintenanceUpdates = new List<WcfToolMaintenance>();

                            //calibration
                            if (tool.CalibrationDueDate.HasValue)
                            {
                                var maintenance = new WcfToolMaintenance
                                {
                                    ToolId = tool.ToolId,
                                    MasterMaintenanceId = mCalibrationMaintenanceId,
                                    DueDate = tool.CalibrationDueDate
                                };
                                maintenanceUpdates.Add(maintenance);
                            }

                            // A due date cleared to null adds no entry, so removing a date is not
                            // expressed in this list.
                            if (tool.InspectionDueDate.HasValue)
                            {
                                var maintenance = new WcfToolMaintenance
                                {
                                    ToolId = tool.ToolId,
                                    MasterMaintenanceId = mInspectionMaintenanceId,
                                    DueDate = tool.InspectionDueDate
                                };
                                maintenanceUpdates.Add(maintenance);
                            }

                            toolChangeUpdate.ToolMaintenanceChanges = maintenanceUpdates.ToArray();
                        }

                        // The acting employee is fixed per call through the SystemService
                        // constructor.
                        var systemService = new SystemService(atcEmployeeId);
                        systemService.ToolChangeUpdate(
                            new List<WcfToolChangeUpdate> { toolChangeUpdate },
                            toolChangeUpdate.ToolChange.DeviceLocationID
                        );

                        // Without Complete, disposing the scope rolls back the work enlisted on
                        // this connection, such as the master tool update.
                        transaction.Complete();
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Write(Log.Type.ERROR, "WS: Failed to update tool {0}/{1}. {2}", tool.ToolId, tool.SerialNumber, e);
            }
            return false;
        }

        /// <summary>
        /// Looks up one tool by its id and the serial number of its box.
        /// </summary>
        public AtcTool GetTool(int toolId, string serialNumber)
        {
            try
            {
                Log.Write("WS: Got request to get tool {0}/{1}", toolId, serialNumber);
                using (var dal = GetServiceDataAdapterLibrary())
                {
                    return BaseGetTool(toolId, serialNumber, dal);
                }
            }
            catch (Exception e)
            {
                Log.Write("WS: GetTool failed: {0}", e);
            }
            return null;
        }

        /// <summary>
        /// Resolves the box ID to a serial number, then reuses BaseGetTool on the same open
        /// adapter.
        /// </summary>
        public AtcTool GetToolByBoxId(int toolId, string boxId)
        {
            try
            {
                Log.Write("WS: Got request to get tool by box ID {0}/{1}", toolId, boxId);
                using (var dal = GetServiceDataAdapterLibrary())
                {
                    var serialNumber = dal.GetSerialNumberFromId(boxId);
                    if (serialNumber == null)
                    {
                        Log.Write(Log.Type.ERROR, "WS: Box ID not in the system! {0}", boxId);
                        return null;
                    }
                    return BaseGetTool(toolId, serialNumber, dal);
                }
            }
            catch (Exception e)
            {
                Log.Write("WS: GetToolByBoxId failed: {0}", e);
            }
            return null;
        }

        /// <summary>
        /// Shared lookup that works on an adapter owned by the caller and does not dispose it.
        /// Rejects a non-positive id or an empty serial before querying. Both an invalid id and a
        /// missing tool return null, with different log messages.
        /// </summary>
        public AtcTool BaseGetTool(int toolId, string serialNumber, WebServiceDb dal)
        {
            try
            {
                if (toolId <= 0 || toolId > Int32.MaxValue || string.IsNullOrEmpty(serialNumber))
                {
                    Log.Write(Log.Type.ERROR, "WS: Invalid tool indentifier.");
                    return null;
                }
                var tool = dal.GetTool(toolId, serialNumber);
                if (tool == null)
                {
                    Log.Write(Log.Type.ERROR, "WS: Tool not in the system! {0}/{1}", toolId, serialNumber);
                }
                // Null is returned when the tool is missing; the log line above is the only
                // difference from a successful lookup.
                return tool;
            }
            catch (Exception e)
            {
                Log.Write(Log.Type.ERROR, "WS: Failed to get tool. {0}", e);
            }
            return null;
        }

        /// <summary>
        /// Matches on the displayed part number; includeDeactivated is passed through to the query
        /// unchanged.
        /// </summary>
        public AtcTool[] GetToolsByPartNumber(string partNumber, bool includeDeactivated)
        {
            try
            {
                Log.Write("WS: Got request to get tools by part number {0} (include deactivated {1})", partNumber, includeDeactivated);
                using (var dal = GetServiceDataAdapterLibrary())
                {
                    return dal.GetToolsByDisplayedPartNumber(partNumber, includeDeactivated);
                }
            }
            catch (Exception e)
            {
                Log.Write(Log.Type.ERROR, "WS: Failed to get tools by part number. {0}", e);
            }
            return null;
        }

        /// <summary>
        /// These titles are the same labels that BaseUpdateTool compares against when mapping
        /// user-defined values.
        /// </summary>
        public string[] GetUserDefinedToolFields()
        {
            Log.Write("WS: Got request to get user defined tool fields.");
            try
            {
                using (var dal = GetServiceDataAdapterLibrary())
                {
                    return dal.GetUserDefinedFieldTitles();
                }
            }
            catch (Exception e)
            {
                Log.Write(Log.Type.ERROR, "WS: Failed to get user defined tool fields: {0}", e);
            }
            return null;
        }

        public AtcIssuedTool[] GetIssuedTools(string serialNumber)
        {
            try
            {
                Log.Write("WS: Got request to get issued tools for serial number [{0}]", serialNumber);
                using (var dal = GetServiceDataAdapterLibrary())
                {
                    return BaseGetIssuedTools(serialNumber, dal);
                }
            }
            catch (Exception e)
            {
                Log.Write("WS: GetIssuedTools failed: {0}", e);
            }
            return null;
        }

        /// <summary>
        /// Public helper that uses the caller's adapter and leaves disposing it to the caller.
        /// </summary>
        public AtcIssuedTool[] BaseGetIssuedTools(string serialNumber, WebServiceDb dal)
        {
            try
            {
                return dal.GetIssuedToolsInSystem(serialNumber);
            }
            catch (Exception e)
            {
                Log.Write(Log.Type.ERROR, "WS: Failed to get issued tools for [{0}]: {1}", serialNumber, e);
            }
            return null;
        }

        /// <summary>
        /// getDeactivated is passed straight to the adapter query.
        /// </summary>
        public AtcEmployee[] GetEmployees(bool getDeactivated)
        {
            Log.Write("WS: Got request for employees in system.");
            try
            {
                using (var dal = GetServiceDataAdapterLibrary())
                {
                    return dal.GetEmployees(getDeactivated);
                }
            }
            catch (Exception e)
            {
                Log.Write(Log.Type.ERROR, "WS: Failed to get employees in the system. {0}", e);
            }
            return null;
        }

        public AtcEmployee GetEmployee(int employeeId)
        {
            try
            {
                Log.Write("WS: Got request to get employee {0}", employeeId);
                using (var dal = GetServiceDataAdapterLibrary())
                {
                    return dal.GetEmployeeByEmployeeId(employeeId);
                }
            }
            catch (Exception e)
            {
                Log.Write("WS: GetEmployee failed: {0}", e);
            }
            return null;
        }

        public AtcEmployee GetEmployeeByEmployeeNumber(string employeeNumber)
        {
            try
            {
                Log.Write("WS: Got request to get employee for employee number {0}", employeeNumber);
                using (var dal = GetServiceDataAdapterLibrary())
                {
                    return dal.GetEmployeeByEmployeeNumber(employeeNumber);
                }
            }
            catch (Exception)
            {
                // The exception itself is not logged here, only the employee number.
                Log.Write("WS: GetEmployeeByEmployeeNumber failed: {0}", employeeNumber);
            }
            return null;
        }

        /// <summary>
        /// Updates an employee, crediting the change to the employee id the caller supplies.
        /// </summary>
        public bool UpdateEmployee(AtcEmployee employee, int atcEmployeeId)
        {
            try
            {
                Log.Write("WS: Got request by employee ID {0} to update employee {1}", atcEmployeeId, employee.EmployeeId);
                return BaseUpdateEmployee(employee, atcEmployeeId);
            }
            catch (Exception)
            {
                Log.Write("WS: UpdateEmployee failed: {0}", employee.LogInfo());
            }
            return false;
        }

        /// <summary>
        /// Reads the current employee and access records, overwrites the fields that the Atc type
        /// carries, and submits both through SystemService. A missing employee returns false. A
        /// missing access record throws when ForcePwChange is set, and the catch turns that into
        /// false as well.
        /// </summary>
        public bool BaseUpdateEmployee(AtcEmployee employee, int atcEmployeeId)
        {
            try
            {
                WcfEmployee wcfEmployee;
                WcfEmployeeAccess wcfEmployeeAccess;
                using (DbConnection dbcon = GetSqlConnection())
                {
                    var empDb = new EmployeeDb(dbcon, true);
                    wcfEmployee = empDb.GetById(employee.EmployeeId);
                    var accessDb = new EmployeeAccessDb(dbcon);
                    wcfEmployeeAccess = accessDb.GetById(employee.EmployeeId);

                    // Check if there is null employee or not
                    if (wcfEmployee == null)
                    {
                        Log.Write(Log.Type.ERROR, "WS: BaseUpdateEmployee received a null employee to be updated.");
                        return false;
                    }

                    // Copy all the values from AtcEmployee
                    wcfEmployee = CopyAtcEmployeeToWcf(wcfEmployee, employee);
                    // The password-change flag belongs to the access record, not the employee
                    // record, which is why it is set apart from the copy above.
                    wcfEmployeeAccess.ForcePwChange = employee.ForcePasswordChange;

                    // Location profiles and groups are passed as null; only the employee and
                    // access records are supplied.
                    var wcfEmployeeUpdate = new WcfEmployeeUpdate
                    {
                        Employee = wcfEmployee,
                        EmployeeAccess = wcfEmployeeAccess,
                        LocationProfiles = null,
                        Groups = null
                    };

                    var systemService = new SystemService(atcEmployeeId);
                    systemService.EmployeeUpdates(new List<WcfEmployeeUpdate> { wcfEmployeeUpdate });

                    // True means EmployeeUpdates returned without throwing.
                    return true;
                }
            }
            catch (Exception)
            {
                Log.Write(Log.Type.ERROR, "WS: Failed to update employee {0}.", employee.LogInfo());
            }
            return false;
        }

        /// <summary>
        /// Changes the loaded record in place and returns that same instance. Fields it does not
        /// set, such as Id and HomeLocationId, keep their stored values.
        /// </summary>
        private static WcfEmployee CopyAtcEmployeeToWcf(WcfEmployee wcfEmp, AtcEmployee atcEmp)
        {
            wcfEmp.CustomerId = atcEmp.EmployeeNumber;
            wcfEmp.Badge = atcEmp.BadgeNumber;
            wcfEmp.Title = atcEmp.Title;
            wcfEmp.FirstName = atcEmp.FirstName;
            wcfEmp.MiddleInitial = atcEmp.MiddleInitial;
            wcfEmp.LastName = atcEmp.LastName;
            wcfEmp.Deactivated = atcEmp.Deactivated;
            wcfEmp.Email = atcEmp.Email;
            wcfEmp.UserName = atcEmp.UserName;
            return wcfEmp;
        }

        /// <summary>
        /// Same as UpdateEmployee, but credits the change to the cached web-service employee.
        /// </summary>
        public bool AnonymousUpdateEmployee(AtcEmployee employee)
        {
            try
            {
                Log.Write("WS: Got request to update employee {0} anonymously", employee.EmployeeId);
                return BaseUpdateEmployee(employee, mWebServiceEmployee.EmployeeId);

            }
            catch (Exception)
            {
                Log.Write("WS: AnonymousUpdateEmployee failed: {0}", employee.LogInfo());
            }

            return false;
        }

        /// <summary>
        /// Adds the given employees, crediting the change to the caller's employee id.
        /// </summary>
        public AtcEmployee[] AddEmployees(AtcEmployee[] employees, int atcEmployeeId)
        {
            try
            {
                Log.Write("WS: Got request by {0} to add new employees.", atcEmployeeId);
                return BaseAddEmployees(employees, atcEmployeeId);
            }
            catch (Exception)
            {
                Log.Write("WS: AddEmployees failed.");
            }
            return null;
        }

        /// <summary>
        /// Unlike the other anonymous methods, this looks up the web-service employee again on each
        /// call instead of using the cached field.
        /// </summary>
        public AtcEmployee[] AnonymousAddEmployees(AtcEmployee[] employees)
        {
            try
            {
                Log.Write("WS: Got request to add employees anonymously");
                using (var wsDataAdapter = GetServiceDataAdapterLibrary())
                {
                    var wsEmployee = wsDataAdapter.GetEmployeeByEmployeeNumber(WEB_SERVICE);
                    if (wsEmployee != null)
                    {
                        return BaseAddEmployees(employees, wsEmployee.EmployeeId);
                    }
                }
                // Reached when no employee has the web-service employee number.
                Log.Write(Log.Type.ERROR, "WS: Failed to get web service employee ID for anonymous employee update!");
                return null;
            }
            catch (Exception)
            {
                Log.Write("WS: AnonymousAddEmployees failed.");
            }
            return null;
        }

        /// <summary>
        /// Submits one employee update per input employee, each through its own SystemService call.
        /// The input array is returned as it was passed in, including entries that were skipped.
        /// </summary>
        private AtcEmployee[] BaseAddEmployees(AtcEmployee[] employees, int atcEmployeeId)
        {
            try
            {
                Log.Write("WS: BaseAddEmployees got request to add new employees.");

                foreach (var employee in employees)
                {
                    // An employee with an empty last name is left out, and the rest of the batch
                    // continues.
                    if (String.IsNullOrEmpty(employee.LastName))
                    {
                        Log.Write(Log.Type.ERROR, "WS: AddEmployee got an employee with no last name. Skipping...");
                        continue;
                    }

                    // The rethrow below ends the whole batch. The outer catch then returns null,
                    // while employees already submitted earlier in the loop are not reversed here.
                    try
                    {
                        // Creating WcfEmployee
                        var wcfEmployee = new WcfEmployee
                        {
                            Id = -1,
                            CustomerId = employee.EmployeeNumber,
                            UserName = employee.UserName,
                            Badge = employee.BadgeNumber,
                            Title = employee.Title,
                            FirstName = employee.FirstName,
                            MiddleInitial = employee.MiddleInitial,
                            LastName = employee.LastName,
                            Email = employee.Email,
                            HomeLocationId = ToolControlOperations.EventLog.EventLog.ROOT_LOCATION_ID,
                            Deactivated = false
                        };

                        // Creating WcfEmployeeAccess
                        var wcfEmployeeAccess = new WcfEmployeeAccess
                        {
                            ForcePwChange = employee.ForcePasswordChange
                        };

                        var wcfEmployeeUpdate = new WcfEmployeeUpdate
                        {
                            Employee = wcfEmployee,
                            EmployeeAccess = wcfEmployeeAccess,
                            LocationProfiles = null,
                            Groups = null
                        };

                        var systemService = new SystemService(atcEmployeeId);
                        systemService.EmployeeUpdates(new List<WcfEmployeeUpdate> { wcfEmployeeUpdate });
                    }
                    catch (Exception)
                    {
                        Log.Write("WS got a bad employee in the list of employees to add. Skipping...  {0}", employee.LogInfo());
                        throw;
                    }
                }

                return employees;
            }
            catch (Exception e)
            {
                Log.Write(Log.Type.ERROR, "WS: Failed to Add new employees to the system. {0}", e);
            }
            return null;
        }

        public bool UpdateEmployeeBoxProfile(UpdateAtcEmployeeBoxProfileData[] data, int atcEmployeeId)
        {
            try
            {
                Log.Write("WS: Got request by {0} to update employee box profiles", atcEmployeeId);
                return BaseUpdateEmployeeBoxProfile(data, atcEmployeeId);
            }
            catch (Exception e)
            {
                Log.Write(Log.Type.ERROR, "WS: UpdateEmployeeBoxProfile failed: {0}", e);
            }
            return false;
        }

        private bool BaseUpdateEmployeeBoxProfile(IEnumerable<UpdateAtcEmployeeBoxProfileData> data, int atcEmployeeId)
        {
            return false;
        }

        /// <summary>
        /// Builds the list from the enum by reflection, so new LogActions members appear without
        /// changes here. Each member maps to its integer value and its name; for example, a member
        /// Foo = 3 becomes Index 3, Value "Foo".
        /// </summary>
        public AtcEnum[] GetLogActionsEnum()
        {
            try
            {
                Log.Write("WS: Got request for the list of log action enumerations.");
                var list = Enum.GetValues(typeof(ToolControlSystem.Enums.LogActions)).Cast<object>()
                    .Select(instance => new AtcEnum
                    {
                        Index = (int)instance,
                        Value = instance.ToString(),
                    })
                    .ToList();
                Log.Write("WS: sending {0} log action values back.", list.Count);
                return list.ToArray();
            }
            catch (Exception e)
            {
                Log.Write("WS: GetLogActionsEnum failed: {0}", e);
            }

            return null;
        }

        /// <summary>
        /// The index range is passed to the adapter without any check here.
        /// </summary>
        public AtcLogEvent[] GetLogEvents(int fromIndex, int toIndex)
        {
            try
            {
                Log.Write("WS: Got request for event logs from {0} to {1}.", fromIndex, toIndex);
                using (var dal = GetServiceDataAdapterLibrary())
                {
                    return dal.GetEventLogs(fromIndex, toIndex);
                }
            }
            catch (Exception e)
            {
                Log.Write("WS: GetLogEvents failed: {0}", e);
            }

            return null;
        }

        /// <summary>
        /// Takes local times; the base method converts them to UTC before querying.
        /// </summary>
        public AtcLogEvent[] GetLogEventsByDate(DateTime fromDate, DateTime toDate)
        {
            try
            {
                Log.Write("WS: Got request for event logs from {0} to {1}.", fromDate, toDate);
                return BaseGetLogEventsByDate(fromDate, toDate, true, null);
            }
            catch (Exception e)
            {
                Log.Write("WS: GetLogEventsByDate failed: {0}", e);
            }

            return null;
        }

        /// <summary>
        /// Same as GetLogEventsByDate, but only returns events whose action values are in filter.
        /// </summary>
        public AtcLogEvent[] GetFilteredLogEventsByDate(DateTime fromDate, DateTime toDate, int[] filter)
        {
            try
            {
                Log.Write("WS: Got request for event logs from {0} to {1}.", fromDate, toDate);
                return BaseGetLogEventsByDate(fromDate, toDate, true, filter);
            }
            catch (Exception e)
            {
                Log.Write("WS: GetFilteredLogEventsByDate failed: {0}", e);
            }

            return null;
        }

        /// <summary>
        /// Takes times that are already UTC; the base method passes them through unchanged.
        /// </summary>
        public AtcLogEvent[] GetLogEventsByUtcDates(DateTime fromDate, DateTime toDate)
        {
            try
            {
                Log.Write("WS: GetLogEventsByUtcDates: Got request for event logs from {0} to {1}.", fromDate, toDate);
                return BaseGetLogEventsByDate(fromDate, toDate, false, null);
            }
            catch (Exception e)
            {
                Log.Write("WS: GetLogEventsByDate failed: {0}", e);
            }

            return null;
        }

        public AtcLogEvent[] GetFilteredLogEventsByUtcDates(DateTime fromDate, DateTime toDate, int[] filter)
        {
            try
            {
                Log.Write("WS: GetFilteredLogEventsByUtcDates: Got request for event logs from {0} to {1}.", fromDate, toDate);
                return BaseGetLogEventsByDate(fromDate, toDate, false, filter);
            }
            catch (Exception e)
            {
                Log.Write("WS: GetFilteredLogEventsByDate failed: {0}", e);
            }

            return null;
        }

        /// <summary>
        /// Shared date-range query. When convertToUtc is set, both bounds go through
        /// DateTime.ToUniversalTime; for example, 10:00 local at UTC+2 becomes 08:00. A null filter
        /// is passed to the adapter as is.
        /// </summary>
        public AtcLogEvent[] BaseGetLogEventsByDate(DateTime fromDate, DateTime toDate, bool convertToUtc, int[] filter)
        {
            try
            {

                // An empty or reversed range returns null without touching the database; equal
                // bounds count as empty.
                if (fromDate >= toDate)
                {
                    Log.Write(Log.Type.ERROR, "WS:GetLogEventsByDate had bad range values provided!  fromDate = {0}, toDate = {1}", fromDate, toDate);
                    return null;
                }
                using (var dal = GetServiceDataAdapterLibrary())
                {
                    AtcLogEvent[] events;
                    if (convertToUtc)
                    {
                        events = dal.GetEventLogRangeByDates(fromDate.ToUniversalTime(), toDate.ToUniversalTime(), filter);
                    }
                    else
                    {
                        events = dal.GetEventLogRangeByDates(fromDate, toDate, filter);
                    }
                    return events;
                }
            }
            catch (Exception e)
            {
                Log.Write("WS: GetLogEvents failed to get log events. {0} ", e);
            }

            return null;
        }

        /// <summary>
        /// Returns an adapter on a connection that is already open; callers are expected to dispose
        /// it, as each of them does with using.
        /// </summary>
        public WebServiceDb GetServiceDataAdapterLibrary()
        {
            var connection = DalFactory.GetDbConnection(Mediator.DbConnectionString);
            connection.Open();
            return new WebServiceDb(connection);
        }

        /// <summary>
        /// Opens a bare connection for code that needs the connection itself, for example to enlist
        /// in a transaction or build several data classes on it. The caller must dispose it.
        /// </summary>
        DbConnection GetSqlConnection()
        {
            var connection = DalFactory.GetDbConnection(Mediator.DbConnectionString);
            connection.Open();
            return connection;
        }
    }
}
