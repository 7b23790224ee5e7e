/*
 * Reads devices, tools, employees and event-log entries from the tool-control database, writes
 * tool statuses and tags, and shapes the rows into the Atc objects returned by the legacy web
 * service. Each query method runs its SQL on the single connection passed to the constructor,
 * using commands and parameters built by DalFactory, and disposes every command and reader before
 * it returns. The tool queries first call GetMaintenaceTypes to find which maintenance types stand
 * for calibration and inspection. They then run a two-statement batch: the first result set holds
 * the user-defined field labels, and the second holds one row per combination of tool and joined
 * status, tag, issue and maintenance record. Those rows are folded back into one tool per ID,
 * while ParseIssuedTool, ParseEmployee and ParseLogEvent map the columns that several queries
 * share. Dispose closes the connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using ToolControlDatabase;
using ToolControlSystem.Enums;

#pragma warning disable 1570

namespace ToolControlService.LegacyWebService
{
    // WARNING: THESE FUNCTIONS ARE DIRECTLY TIED TO LEGACY FUNCTIONALITY
    // DO NOT CHANGE WITHOUT GOING THROUGH THE AUDIT PROCESS

    public class WebServiceDb : IDisposable
    {
        /// <summary>
        /// The connection behind every command in this class. The caller supplies it, and Dispose
        /// closes it.
        /// </summary>
        private readonly DbConnection mDbConnection;
        
        /// <summary>
        /// Keeps the given connection and does nothing else, so the connection must be usable by
        /// the time a query method runs.
        /// </summary>
        public WebServiceDb(DbConnection dbConnection)
        {
            // The connection is stored, not copied or opened, so another holder of the same object
            // sees it closed after Dispose.
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// Returns the serial number of every device whose inventory location is not deactivated.
        /// The inner join drops devices whose location row is missing. The array is empty, not
        /// null, when nothing matches.
        /// </summary>
        public string[] GetDeviceSerialNumbersInSystem()
        {
            // The Deactivated filter sits in the join condition, so it removes the same rows a
            // WHERE clause would.
            using (var command = DalFactory.GetDbCommand(@"SELECT d.SerialNumber 
            FROM Devices AS d
            INNER JOIN Locations AS l ON l.ID = d.InventoryLocationID AND l.Deactivated = 0
            ", mDbConnection))
            {
                // The rows come back in whatever order the database returns them, since the query
                // has no ORDER BY.
                using (var dr = command.ExecuteReader())
                {
                    // Convert.ToString turns a DBNull serial into an empty string, so every
                    // matching row adds one entry.
                    var serials = new List<string>();
                    while (dr.Read()) serials.Add(Convert.ToString(dr["SerialNumber"]));

                    // Returns an empty array when no device matches.
                    return serials.ToArray();
                }
            }
        }

        /// <summary>
        /// Returns the CustomerID of each active location that has a device. A location holding two
        /// devices yields its CustomerID twice, once for each joined device row.
        /// </summary>
        public string[] GetDeviceIdsInSystem()
        {
            // The inner join to Devices drops every location that has no device.
            using (var command = DalFactory.GetDbCommand(@"SELECT l.CustomerID 
            FROM Locations AS l
            INNER JOIN Devices AS d ON d.InventoryLocationID = l.ID
            WHERE l.Deactivated = 0
            ", mDbConnection))
            {
                // The reader is disposed before the method returns, which leaves the shared
                // connection free for the next command.
                using (var dr = command.ExecuteReader())
                {
                    // A DBNull CustomerID becomes an empty string through Convert.ToString and is
                    // still added.
                    var ids = new List<string>();
                    while (dr.Read()) ids.Add(Convert.ToString(dr["CustomerID"]));

                    // Returns an empty array, not null, when no location matches.
                    return ids.ToArray();
                }
            }
        }

        /// <summary>
        /// Looks up one device by serial number and returns it with its location data and the
        /// configuration inherited through its location. Returns null for blank input or when no
        /// configuration is found.
        /// </summary>
        public AtcBox GetDeviceFromSerialNumber(string serialNumber)
        {
            // A null, empty or whitespace-only serial returns null without running a query.
            if (string.IsNullOrWhiteSpace(serialNumber)) return null;

            // The two left joins can produce many rows per device: one for each contact and each
            // maintenance record. Ordering by DueDate, with NULL dates after the real ones, means
            // the first row read carries the earliest due date.
            using (var command = DalFactory.GetDbCommand(@"  SELECT d.SerialNumber,
                l.CustomerID,
                l.Name,
                l.Notes,
                l.ID,
                lcon.EmployeeID,
                tm.DueDate

            FROM Devices AS d

            INNER JOIN Locations AS l ON l.ID = d.InventoryLocationID
            LEFT JOIN LocationsContacts AS lcon ON lcon.LocationID = l.ID
            LEFT JOIN ToolMaintenance AS tm ON tm.ToolID = d.ToolID
            
            WHERE d.SerialNumber = @serialNumber
            ORDER BY CASE WHEN tm.DueDate IS NULL THEN 1 ELSE 0 END, tm.DueDate
            ", mDbConnection))
            {
                // The serial is bound as an NVarChar parameter, so it is matched as a value and
                // never spliced into the SQL text.
                command.Parameters.Add(DalFactory.GetDbParameter("@serialNumber", SqlDbType.NVarChar, serialNumber));

                // Only the first row of the ordered result is used, which takes the earliest due
                // date and that row's contact.
                return ExtractBoxFromSqlCommandWithConfig(command);
            }
        }

        /// <summary>
        /// Builds an AtcBox from the first row of the given device query, then fills its settings
        /// from the nearest Configs row among the location's ancestors. Both
        /// GetDeviceFromSerialNumber and GetDeviceFromId rely on their queries returning the
        /// columns SerialNumber, CustomerID, Name, Notes, ID, EmployeeID and DueDate.
        /// </summary>
        private AtcBox ExtractBoxFromSqlCommandWithConfig(DbCommand command)
        {
            // The box is created before any row is read, but it reaches the caller only if the
            // config query also finds a row.
            var result = new AtcBox();
            // The location ID links the two queries. It stays 0 when the device query returns no
            // row, and the config lookup then runs with 0.
            var id = 0;

            // This first reader must be disposed before the second command runs on the same
            // connection, which is why its using block closes here.
            using (var dr = command.ExecuteReader())
            {
                // Only the first row is read. Rows after it, repeated by the contact and
                // maintenance joins, are ignored.
                if (dr.Read())
                {
                    result.SerialNumber = Convert.ToString(dr["SerialNumber"]);
                    // The BoxId is null, not an empty string, when the location has no CustomerID.
                    result.BoxId = Convert.IsDBNull(dr["CustomerID"]) ? null : Convert.ToString(dr["CustomerID"]);
                    result.BoxName = Convert.ToString(dr["Name"]);

                    // -1 marks a location with no contact. With several contacts, the contact on
                    // the first ordered row wins.
                    result.EmployeeId = Convert.IsDBNull(dr["EmployeeID"]) ? -1 : Convert.ToInt32(dr["EmployeeID"]);
                    // DateTime.MaxValue stands in for a tool with no maintenance row, so the box's
                    // inspection date is never null.
                    result.InspectionDate = Convert.IsDBNull(dr["DueDate"]) ? DateTime.MaxValue : Convert.ToDateTime(dr["DueDate"]);
                    // Notes default to an empty string rather than null.
                    result.Notes = Convert.IsDBNull(dr["Notes"]) ? string.Empty : Convert.ToString(dr["Notes"]);

                    // The internal location ID, not the CustomerID, because the closure table
                    // below is keyed by location ID.
                    id = Convert.ToInt32(dr["ID"]);
                }
            }

            // Reassigns the parameter variable to a new command. This using disposes the new
            // command, and the caller's using still disposes the original one it created.
            using (command = DalFactory.GetDbCommand(@"  SELECT TOP 1 Configs.* FROM LocationsClosure AS lc

                INNER JOIN Locations ON Locations.Id = lc.Ancestor
                INNER JOIN Configs ON Configs.LocationId = Locations.Id

                WHERE lc.Descendant = @targetLocationId
                ORDER BY lc.Depth ASC
            ", mDbConnection))
            {

                // The location found above is the descendant, so the query searches that location
                // and all of its ancestors.
                command.Parameters.Add(DalFactory.GetDbParameter("@targetLocationId", SqlDbType.Int, id));

                // TOP 1 with Depth ascending picks the closest location that has a Configs row.
                // For example, if the device's own location has no config but its parent at depth
                // 1 does, the parent's settings are used.
                using (var dr = command.ExecuteReader())
                {
                    // No config anywhere in the ancestry makes the method return null, even when
                    // the device row was found.
                    if (dr.Read())
                    {
                        // The two archive flags are read first because together they decide
                        // AuditImages below.
                        var imageOpen = Convert.ToBoolean(dr["ArchiveImageOpenSaved"]);
                        var imageClose = Convert.ToBoolean(dr["ArchiveImageCloseSaved"]);

                        result.DualAudit = Convert.ToBoolean(dr["DualAuditForce"]);
                        result.NotYourToolPrompt = Convert.ToBoolean(dr["ReturnOthersToolPrompt"]);
                        // A timeout of 0 seconds turns auto logout off.
                        result.AutoLogoutEnabled = Convert.ToInt32(dr["InactivityTimeoutSeconds"]) != 0;
                        // Seconds are converted to minutes as a double. For example, 90 seconds
                        // gives 1.5 and 300 gives 5.0.
                        result.AutoLogoutTime = Convert.ToInt32(dr["InactivityTimeoutSeconds"]) / 60.0;
                        result.CompleteOpens = Convert.ToBoolean(dr["CompleteDrawerOpenForce"]);
                        // The integer is cast to the Languages enum and its name is sent as a
                        // string. A number the enum does not define comes out as its digits.
                        result.Language = ((Languages)Convert.ToInt32(dr["Language"])).ToString(); // it is an integer in the db, trying to convert to one of the language names
                        result.WorkOrderEntryEnabled = Convert.ToBoolean(dr["WorkOrderEntryEnabled"]);
                        result.SecondLookKitVerify = Convert.ToBoolean(dr["VerifyRequires2ndBadge"]);
                        result.AudioAlertLevel = Convert.ToInt32(dr["AudioAlertLevel"]);
                        result.ImageQuality = Convert.ToInt32(dr["ArchiveImageQuality"]);

                        // displaying images
                        if (imageOpen)
                        {
                            // Open on with close on gives BothOpenClose, and open on with close
                            // off gives OpenOnly.
                            result.AuditImages = imageClose ? ImageStorageOptions.BothOpenClose.ToString() : ImageStorageOptions.OpenOnly.ToString();
                        }
                        else
                        {
                            // Open off with close on gives CloseOnly, and both off gives None.
                            result.AuditImages = imageClose ? ImageStorageOptions.CloseOnly.ToString() : ImageStorageOptions.None.ToString();
                        }

                        // The box is returned only from inside the config branch, so every
                        // returned box has its settings filled.
                        return result;
                    }

                    // Reached when no ancestor has a config. A device found without a
                    // configuration is reported the same way as a missing device.
                    return null;
                }
            }
        }

        /// <summary>
        /// Same lookup as GetDeviceFromSerialNumber, except the device is found through its
        /// location's CustomerID. Returns null for blank input or when no configuration is found.
        /// </summary>
        public AtcBox GetDeviceFromId(string customerId)
        {
            // Blank or whitespace IDs return null before any query runs.
            if (string.IsNullOrWhiteSpace(customerId)) return null;

            // Unlike GetDeviceSerialNumbersInSystem, this query does not filter out deactivated
            // locations. The column list matches the one ExtractBoxFromSqlCommandWithConfig reads.
            using (var command = DalFactory.GetDbCommand(@"  SELECT l.CustomerID,
                l.Name,
                l.Notes,
                l.ID,
                d.SerialNumber,
                lcon.EmployeeID,
                tm.DueDate

            FROM Locations AS l

            INNER JOIN Devices AS d ON d.InventoryLocationID = l.ID
            LEFT JOIN LocationsContacts AS lcon ON lcon.LocationID = l.ID
            LEFT JOIN ToolMaintenance AS tm ON tm.ToolID = d.ToolID
            
            WHERE l.CustomerID = @customerId
            ORDER BY CASE WHEN tm.DueDate IS NULL THEN 1 ELSE 0 END, tm.DueDate
            ", mDbConnection))
            {
                // Bound as NVarChar to match the text CustomerID column.
                command.Parameters.Add(DalFactory.GetDbParameter("@customerId", SqlDbType.NVarChar, customerId));

                // The shared extractor uses the first ordered row and then resolves the inherited
                // configuration.
                return ExtractBoxFromSqlCommandWithConfig(command);
            }
        }

        /// <summary>
        /// Returns the serial number of a device at the location with the given CustomerID, or null
        /// when the input is blank or nothing matches.
        /// </summary>
        public string GetSerialNumberFromId(string customerId)
        {
            // Blank input returns null before any query runs.
            if (string.IsNullOrWhiteSpace(customerId)) return null;

            // The query has no ORDER BY or TOP, so if the location holds several devices, the
            // serial returned is whichever row comes first.
            using (var command = DalFactory.GetDbCommand(@"  SELECT d.SerialNumber
            FROM Devices AS d
            INNER JOIN Locations AS l ON l.ID = d.InventoryLocationID
            WHERE l.CustomerID = @customerId
           ", mDbConnection))
            {
                // The CustomerID is passed as a parameter rather than concatenated into the SQL.
                command.Parameters.Add(DalFactory.GetDbParameter("@customerId", SqlDbType.NVarChar, customerId));

                // Only the first row is read. The reader's using block closes it before the method
                // returns.
                using (var dr = command.ExecuteReader())
                {
                    // When a row is found, its serial is returned at once, and the using blocks
                    // dispose the reader and command.
                    if (dr.Read())
                    {
                        // A DBNull serial would come back as an empty string, not null.
                        return Convert.ToString(dr["SerialNumber"]);
                    }
                }
            }

            // Reached only when the query returned no row.
            return null;
        }

        /// <summary>
        /// Reads the two maintenance-type IDs stored in Parameters. Each stays -1 when its row is
        /// absent. Each row is assigned by its name, calibration or inspection.
        /// </summary>
        public void GetMaintenaceTypes(out int calTypeId, out int inspectTypeId)
        {
            // -1 is the sentinel the tool queries then bind as a maintenance ID. A tool with no
            // maintenance row of type -1 simply gets a null due date.
            calTypeId = -1;
            inspectTypeId = -1;

            // Both parameter names are fetched in one query, and the loop below tells the rows
            // apart by NAME.
            using (var command = DalFactory.GetDbCommand(@"SELECT p.NAME, ValueLong FROM Parameters AS p
                WHERE p.NAME = @calType OR p.NAME = @inpsectType", mDbConnection))
            {
                // The parameter values are the names of enum members, converted to strings.
                command.Parameters.Add(DalFactory.GetDbParameter("@calType", SqlDbType.NVarChar, ParameterNamesService.MaintenanceTypeDueDateID.ToString()));
                command.Parameters.Add(DalFactory.GetDbParameter("@inpsectType", SqlDbType.NVarChar, ParameterNamesService.MaintenanceTypeRoutineInspectionDueDateID.ToString()));

                // The reader may return zero, one or two rows. Any type that is missing keeps its
                // -1.
                using (var dr = command.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // The name comparison ignores case. Any row that does not match the
                        // calibration name is treated as the inspection row.
                        if (string.Equals(Convert.ToString(dr["NAME"]), ParameterNamesService.MaintenanceTypeDueDateID.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            calTypeId = Convert.ToInt32(dr["ValueLong"]);
                        }
                        else
                        {
                            inspectTypeId = Convert.ToInt32(dr["ValueLong"]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns every tool whose home location holds the device with this serial, or whose
        /// legacy record carries the serial. Each tool appears once, with its statuses, user
        /// fields, issue data and due dates. Returns null for blank input or when no tool matches.
        /// </summary>
        public List<AtcTool> GetToolsInDeviceFromSerialNumber(string serialNumber)
        {
            // A blank serial returns null without looking up maintenance types.
            if (string.IsNullOrWhiteSpace(serialNumber)) return null;

            // This runs as its own command first, because the two IDs are needed as parameters of
            // the main batch.
            GetMaintenaceTypes(out var calTypeId, out var inspectTypeId);

            // The first statement of the batch returns the label text for the two user-defined
            // fields.
            var sqlCommand = @"SELECT p.NAME, ValueText FROM Parameters AS p
                WHERE p.NAME = @user01 OR p.NAME = @user02;";

            // The second statement returns one row per combination of status, tag, issue and
            // legacy record joined to each tool. The loop below rebuilds one object per tool from
            // these rows.
            sqlCommand += @"  SELECT t.ID,
                p.Drawer,
                t.Deactivated,
                t.User01,
                t.User02,
                mt.Description,
                mt.PartNumber,
                mt.ReturnVerify,
                ts.StatusID,
                tag.Tag,
                it.EmployeeID,
                it.IssuedTime,
                it.LocationID,
                it.GenericID,
                it.WorkOrder,
                tm.DueDate AS calDate,
                tm2.DueDate AS inspDate,
                lt.LegacyID AS LegacyID,
                lt.SerialNumber AS LegacySerial

            FROM Tools AS t

            INNER JOIN Locations AS l ON l.ID = t.HomeLocationID
            INNER JOIN MasterTools AS mt ON mt.ID = t.MasterToolID
            INNER JOIN Devices AS d ON d.InventoryLocationID = l.ID
            LEFT JOIN Pockets AS p ON p.ID = t.PocketID
            LEFT JOIN ToolStatus AS ts ON ts.ToolID = t.ID
            LEFT JOIN Tags AS tag ON tag.ToolID = t.ID
            LEFT JOIN IssuedTools AS it ON it.ToolID = t.ID
            LEFT JOIN ToolMaintenance AS tm ON tm.ToolID = t.ID AND tm.MasterMaintenanceID = @calType
            LEFT JOIN ToolMaintenance AS tm2 ON tm2.ToolID = t.ID AND tm2.MasterMaintenanceID = @inspType
            LEFT JOIN LegacyTools AS lt ON lt.ToolID = t.ID
            
            WHERE (d.SerialNumber = @serialNumber OR lt.SerialNumber = @serialNumber)
            ORDER BY t.ID
            ";

            // The whole batch runs as one command, so the reader holds two result sets.
            using (var command = DalFactory.GetDbCommand(sqlCommand, mDbConnection))
            {
                // These two names select the label rows that ReadUserFieldLabels later assigns to
                // field 1 or field 2.
                command.Parameters.Add(DalFactory.GetDbParameter("@user01", SqlDbType.NVarChar, ParameterNamesService.ToolUserDefined1LabelService.ToString()));
                command.Parameters.Add(DalFactory.GetDbParameter("@user02", SqlDbType.NVarChar, ParameterNamesService.ToolUserDefined2LabelService.ToString()));

                // The -1 sentinel from GetMaintenaceTypes is bound here when a type is missing.
                command.Parameters.Add(DalFactory.GetDbParameter("@calType", SqlDbType.Int, calTypeId));
                command.Parameters.Add(DalFactory.GetDbParameter("@inspType", SqlDbType.Int, inspectTypeId));

                // The same parameter is used for both the device serial and the legacy serial in
                // the WHERE clause.
                command.Parameters.Add(DalFactory.GetDbParameter("@serialNumber", SqlDbType.NVarChar, serialNumber));

                // The labels stay null when their parameter rows are absent, and user fields then
                // carry a null label.
                string user01Label = null;
                string user02Label = null;
                // tempTool holds the tool being built, and tempId holds its ID. The starting value
                // of -1 makes the first row always start a new tool.
                List<AtcTool> resultList = new List<AtcTool>();
                AtcTool tempTool = null;
                List<int> tempStatusIds = new List<int>();
                int tempId = -1;

                // The reader covers both statements of the batch, in order.
                using (var dr = command.ExecuteReader())
                {
                    // labels for user defined fields, each by its parameter name
                    ReadUserFieldLabels(dr, ref user01Label, ref user02Label);

                    // Moves from the label result set to the tool rows. This has to run after
                    // ReadUserFieldLabels has consumed the first set.
                    dr.NextResult();

                    // This grouping relies on ORDER BY t.ID, which keeps all the rows of one tool
                    // together. For example, rows for ID 5 with statuses 2, 2 and 3, then ID 7
                    // with no status, give tool 5 the statuses [2, 3] and tool 7 the statuses [].
                    while (dr.Read())
                    {
                        // The internal tool ID is used for grouping even when a legacy ID later
                        // replaces it in the output.
                        var currentToolId = Convert.ToInt32(dr["ID"]);

                        // only aggregates the data of additional statuses
                        if (currentToolId != tempId)
                        {
                            // A new ID means the previous tool has no more rows.
                            tempId = currentToolId;

                            // The previous tool is finished here, and it takes the status IDs
                            // collected for it.
                            if (tempTool != null)
                            {
                                tempTool.StatusIds = tempStatusIds.ToArray();
                                resultList.Add(tempTool);
                            }

                            // Clearing here starts the new tool's statuses. The first row's status
                            // is added below, in the same iteration.
                            tempStatusIds.Clear();

                            // construct the user data field
                            var user01Value = Convert.IsDBNull(dr["User01"]) ? null : Convert.ToString(dr["User01"]);
                            // A null column means that field is left out, and an empty string
                            // still counts as a value.
                            var user02Value = Convert.IsDBNull(dr["User02"]) ? null : Convert.ToString(dr["User02"]);

                            var userData = new List<AtcUserDefinedField>();

                            // userData ends up holding zero, one or two fields, in the order field
                            // 1 then field 2.
                            if (user01Value != null || user02Value != null)
                            {
                                if (user01Value != null)
                                {
                                    userData.Add(new AtcUserDefinedField { UserDefinedLabel = user01Label, UserDefinedValue = user01Value });
                                }

                                if (user02Value != null)
                                {
                                    userData.Add(new AtcUserDefinedField { UserDefinedLabel = user02Label, UserDefinedValue = user02Value });
                                }
                            }

                            AtcIssuedTool issuedToolData = null;

                            // A row counts as issued only when it has an employee. ParseIssuedTool
                            // would fail on a null EmployeeID or IssuedTime.
                            if (!Convert.IsDBNull(dr["EmployeeID"]))
                            {
                                // Issue data comes from the tool's first row only. The requested
                                // serial is used unless a legacy record replaces it.
                                issuedToolData = ParseIssuedTool(dr, currentToolId, serialNumber);
                            }

                            // Every field except StatusIds comes from the tool's first row. Later
                            // rows for the same ID contribute only statuses.
                            tempTool = new AtcTool
                            {
                                ToolId = Convert.IsDBNull(dr["LegacyID"]) ? currentToolId : Convert.ToInt32(dr["LegacyID"]),
                                Deactivated = Convert.ToBoolean(dr["Deactivated"]),
                                SerialNumber = Convert.IsDBNull(dr["LegacyID"]) ? serialNumber : Convert.ToString(dr["LegacySerial"]),
                                ToolName = Convert.ToString(dr["Description"]),
                                PartNumber = Convert.ToString(dr["PartNumber"]),
                                Drawer = Convert.IsDBNull(dr["Drawer"]) ? 0 : Convert.ToInt32(dr["Drawer"]),
                                VerificationRequired = !Convert.IsDBNull(dr["ReturnVerify"]),
                                Tag = Convert.IsDBNull(dr["Tag"]) ? null : Convert.ToString(dr["Tag"]),
                                UserDefinedFields = userData.ToArray(),
                                IssuedToolData = issuedToolData,
                                CalibrationDueDate = Convert.IsDBNull(dr["calDate"]) ? (DateTime?)null : Convert.ToDateTime(dr["calDate"]),
                                InspectionDueDate = Convert.IsDBNull(dr["inspDate"]) ? (DateTime?)null : Convert.ToDateTime(dr["inspDate"])
                            };
                        }

                        // The tag and issued joins repeat each status, so each is kept once.
                        if (!Convert.IsDBNull(dr["StatusID"]) && !tempStatusIds.Contains(Convert.ToInt32(dr["StatusID"])))
                        {
                            // The Contains check on the list keeps each status once, in the order
                            // it first appears.
                            tempStatusIds.Add(Convert.ToInt32(dr["StatusID"]));
                        }
                    }
                }

                // The loop finishes only the tools that are followed by a new ID, so the last tool
                // is added here.
                if (tempTool != null)
                {
                    tempTool.StatusIds = tempStatusIds.ToArray();
                    resultList.Add(tempTool);
                }

                // Returns null rather than an empty list when no tool matched.
                return resultList.Count > 0 ? resultList : null;
            }
        }

        /// <summary>
        /// Returns one tool by its internal ID, built the same way as in
        /// GetToolsInDeviceFromSerialNumber, with ToolHasAlias set to true. Returns null when no
        /// tool has that ID. The serial argument is not checked. It becomes the tool's serial only
        /// when the tool has no legacy record.
        /// </summary>
        public AtcTool GetTool(int toolId, string serialNumber)
        {
            // The maintenance type IDs are looked up in a separate query before the batch is
            // built.
            GetMaintenaceTypes(out var calTypeId, out var inspectTypeId);

            var sqlCommand = @"SELECT p.NAME, ValueText FROM Parameters AS p
                WHERE p.NAME = @user01 OR p.NAME = @user02;";

            // No device or location join is made, so a tool is found even without a home device.
            // The serial comes from the caller instead.
            sqlCommand += @"  SELECT p.Drawer,
                t.Deactivated,
                t.User01,
                t.User02,
                mt.Description,
                mt.PartNumber,
                mt.ReturnVerify,
                ts.StatusID,
                tag.Tag,
                it.EmployeeID,
                it.IssuedTime,
                it.LocationID,
                it.GenericID,
                it.WorkOrder,
                tm.DueDate AS calDate,
                tm2.DueDate AS inspDate,
                lt.LegacyID AS LegacyID,
                lt.SerialNumber AS LegacySerial

            FROM Tools AS t

            INNER JOIN MasterTools AS mt ON mt.ID = t.MasterToolID
            LEFT JOIN Pockets AS p ON p.ID = t.PocketID
            LEFT JOIN ToolStatus AS ts ON ts.ToolID = t.ID
            LEFT JOIN Tags AS tag ON tag.ToolID = t.ID
            LEFT JOIN IssuedTools AS it ON it.ToolID = t.ID
            LEFT JOIN ToolMaintenance AS tm ON tm.ToolID = t.ID AND tm.MasterMaintenanceID = @calType
            LEFT JOIN ToolMaintenance AS tm2 ON tm2.ToolID = t.ID AND tm2.MasterMaintenanceID = @inspType
            LEFT JOIN LegacyTools AS lt ON lt.ToolID = t.ID
            
            WHERE t.ID = @toolId
            ";

            // The batch returns label rows first, then every joined row for this single tool.
            using (var command = DalFactory.GetDbCommand(sqlCommand, mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@user01", SqlDbType.NVarChar, ParameterNamesService.ToolUserDefined1LabelService.ToString()));
                command.Parameters.Add(DalFactory.GetDbParameter("@user02", SqlDbType.NVarChar, ParameterNamesService.ToolUserDefined2LabelService.ToString()));

                command.Parameters.Add(DalFactory.GetDbParameter("@calType", SqlDbType.Int, calTypeId));
                command.Parameters.Add(DalFactory.GetDbParameter("@inspType", SqlDbType.Int, inspectTypeId));

                // The internal ID is bound here, while the result's ToolId may be replaced by the
                // legacy ID.
                command.Parameters.Add(DalFactory.GetDbParameter("@toolId", SqlDbType.Int, toolId));

                string user01Label = null;
                string user02Label = null;
                // result stays null until the first tool row is read, and that null check decides
                // which row builds the tool.
                AtcTool result = null;
                List<int> statusIds = new List<int>();

                // Both result sets are read through this one reader before it is disposed.
                using (var dr = command.ExecuteReader())
                {
                    // labels for user defined fields, each by its parameter name
                    ReadUserFieldLabels(dr, ref user01Label, ref user02Label);

                    // Skips from the label rows to the tool rows. Without this, the loop would
                    // read label rows as tools.
                    dr.NextResult();

                    // No ORDER BY is needed because every row belongs to the same tool. Only the
                    // first row read defines the tool's fields.
                    while (dr.Read())
                    {
                        // only aggregates the data of additional statuses
                        if (result == null)
                        {
                            // construct the user data field
                            var user01Value = Convert.IsDBNull(dr["User01"]) ? null : Convert.ToString(dr["User01"]);
                            var user02Value = Convert.IsDBNull(dr["User02"]) ? null : Convert.ToString(dr["User02"]);

                            var userData = new List<AtcUserDefinedField>();

                            // The same rule as in the device query applies here: a field is added
                            // only when its column is not null.
                            if (user01Value != null || user02Value != null)
                            {
                                if (user01Value != null)
                                {
                                    userData.Add(new AtcUserDefinedField { UserDefinedLabel = user01Label, UserDefinedValue = user01Value });
                                }

                                if (user02Value != null)
                                {
                                    userData.Add(new AtcUserDefinedField { UserDefinedLabel = user02Label, UserDefinedValue = user02Value });
                                }
                            }

                            AtcIssuedTool issuedToolData = null;

                            // The issue data is parsed only when the first row has an employee.
                            // Issue rows beyond the first are not used.
                            if (!Convert.IsDBNull(dr["EmployeeID"]))
                            {
                                // The caller's serial and tool ID are passed through, and
                                // ParseIssuedTool prefers the legacy values when they exist.
                                issuedToolData = ParseIssuedTool(dr, toolId, serialNumber);
                            }

                            // ToolHasAlias is always true here.
                            result = new AtcTool
                            {
                                ToolId = Convert.IsDBNull(dr["LegacyID"]) ? toolId : Convert.ToInt32(dr["LegacyID"]),
                                Deactivated = Convert.ToBoolean(dr["Deactivated"]),
                                SerialNumber = Convert.IsDBNull(dr["LegacyID"]) ? serialNumber : Convert.ToString(dr["LegacySerial"]),
                                ToolName = Convert.ToString(dr["Description"]),
                                PartNumber = Convert.ToString(dr["PartNumber"]),
                                Drawer = Convert.IsDBNull(dr["Drawer"]) ? 0 : Convert.ToInt32(dr["Drawer"]),
                                VerificationRequired = !Convert.IsDBNull(dr["ReturnVerify"]),
                                Tag = Convert.IsDBNull(dr["Tag"]) ? null : Convert.ToString(dr["Tag"]),
                                UserDefinedFields = userData.ToArray(),
                                IssuedToolData = issuedToolData,
                                CalibrationDueDate = Convert.IsDBNull(dr["calDate"]) ? (DateTime?)null : Convert.ToDateTime(dr["calDate"]),
                                InspectionDueDate = Convert.IsDBNull(dr["inspDate"]) ? (DateTime?)null : Convert.ToDateTime(dr["inspDate"]),
                                ToolHasAlias = true,
                            };
                        }

                        // The tag and issued joins repeat each status, so each is kept once.
                        if (!Convert.IsDBNull(dr["StatusID"]) && !statusIds.Contains(Convert.ToInt32(dr["StatusID"])))
                        {
                            // Statuses repeated by the tag and issue joins are stored once each.
                            statusIds.Add(Convert.ToInt32(dr["StatusID"]));
                        }
                    }

                    // With no rows, result stays null and no status array is set.
                    if (result != null)
                    {
                        result.StatusIds = statusIds.ToArray();
                    }
                }

                // Null means no tool exists with that ID.
                return result;
            }
        }

        /// <summary>
        /// Returns the tools whose master part number matches, each with its device's serial,
        /// statuses, user fields and due dates. Deactivated tools are included only on request.
        /// Returns null for a blank part number, and an empty array when nothing matches.
        /// </summary>
        public AtcTool[] GetToolsByDisplayedPartNumber(string partNumber, bool includeDeactivated)
        {
            // Blank input returns null, unlike the empty array returned for a part number with no
            // tools.
            if (string.IsNullOrWhiteSpace(partNumber)) return null;

            // The cal and inspect IDs feed the two ToolMaintenance joins in the batch below.
            GetMaintenaceTypes(out var calTypeId, out var inspectTypeId);

            var sqlCommand = @"SELECT p.NAME, ValueText FROM Parameters AS p
                WHERE p.NAME = @user01 OR p.NAME = @user02;";

            // d.SerialNumber is selected because matching tools can sit in different devices, so
            // each tool gets its own serial.
            sqlCommand += @"  SELECT t.ID,
                p.Drawer,
                t.Deactivated,
                t.User01,
                t.User02,
                mt.Description,
                mt.ReturnVerify,
                d.SerialNumber,
                ts.StatusID,
                tag.Tag,
                it.EmployeeID,
                it.IssuedTime,
                it.LocationID,
                it.GenericID,
                it.WorkOrder,
                tm.DueDate AS calDate,
                tm2.DueDate AS inspDate,
                lt.LegacyID AS LegacyID,
                lt.SerialNumber AS LegacySerial

            FROM Tools AS t

            INNER JOIN Locations AS l ON l.ID = t.HomeLocationID
            LEFT JOIN Pockets AS p ON p.ID = t.PocketID
            INNER JOIN MasterTools AS mt ON mt.ID = t.MasterToolID
            INNER JOIN Devices AS d ON d.InventoryLocationID = l.ID
            LEFT JOIN ToolStatus AS ts ON ts.ToolID = t.ID
            LEFT JOIN Tags AS tag ON tag.ToolID = t.ID
            LEFT JOIN IssuedTools AS it ON it.ToolID = t.ID
            LEFT JOIN ToolMaintenance AS tm ON tm.ToolID = t.ID AND tm.MasterMaintenanceID = @calType
            LEFT JOIN ToolMaintenance AS tm2 ON tm2.ToolID = t.ID AND tm2.MasterMaintenanceID = @inspType
            LEFT JOIN LegacyTools AS lt ON lt.ToolID = t.ID
            
            WHERE mt.PartNumber = @partNumber AND (t.Deactivated = 0 OR t.Deactivated = @includeDeactivated)
            ORDER BY t.ID
            ";

            // The batch is built, bound and read the same way as in
            // GetToolsInDeviceFromSerialNumber.
            using (var command = DalFactory.GetDbCommand(sqlCommand, mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@user01", SqlDbType.NVarChar, ParameterNamesService.ToolUserDefined1LabelService.ToString()));
                command.Parameters.Add(DalFactory.GetDbParameter("@user02", SqlDbType.NVarChar, ParameterNamesService.ToolUserDefined2LabelService.ToString()));

                command.Parameters.Add(DalFactory.GetDbParameter("@calType", SqlDbType.Int, calTypeId));
                command.Parameters.Add(DalFactory.GetDbParameter("@inspType", SqlDbType.Int, inspectTypeId));

                command.Parameters.Add(DalFactory.GetDbParameter("@partNumber", SqlDbType.NVarChar, partNumber));
                // With false, the filter becomes Deactivated = 0 OR Deactivated = 0, which keeps
                // only active tools. With true, it keeps both active and deactivated tools.
                command.Parameters.Add(DalFactory.GetDbParameter("@includeDeactivated", SqlDbType.Bit, includeDeactivated));

                string user01Label = null;
                string user02Label = null;
                List<AtcTool> resultList = new List<AtcTool>();
                AtcTool tempTool = null;
                var tempStatusIds = new List<int>();
                // Starting at -1 makes the first row begin a new tool, and ORDER BY t.ID keeps
                // each tool's rows together.
                var tempId = -1;

                using (var dr = command.ExecuteReader())
                {
                    // labels for user defined fields, each by its parameter name
                    ReadUserFieldLabels(dr, ref user01Label, ref user02Label);

                    // Moves past the label result set that ReadUserFieldLabels consumed.
                    dr.NextResult();

                    // Each change of tool ID closes the previous tool and builds the next one from
                    // the new ID's first row.
                    while (dr.Read())
                    {
                        // The internal tool ID drives the grouping even when a legacy ID is
                        // reported.
                        var currentToolId = Convert.ToInt32(dr["ID"]);

                        // only aggregates the data of additional statuses
                        if (currentToolId != tempId)
                        {
                            tempId = currentToolId;

                            if (tempTool != null)
                            {
                                // The statuses gathered since the previous change of ID belong to
                                // the tool being closed.
                                tempTool.StatusIds = tempStatusIds.ToArray();
                                resultList.Add(tempTool);
                            }

                            // The status list restarts for the tool whose first row is being read.
                            tempStatusIds.Clear();

                            // construct the user data field
                            var user01Value = Convert.IsDBNull(dr["User01"]) ? null : Convert.ToString(dr["User01"]);
                            var user02Value = Convert.IsDBNull(dr["User02"]) ? null : Convert.ToString(dr["User02"]);

                            var userData = new List<AtcUserDefinedField>();

                            // A null column leaves out its field, so a tool can have zero, one or
                            // two user-defined fields.
                            if (user01Value != null || user02Value != null)
                            {
                                if (user01Value != null)
                                {
                                    userData.Add(new AtcUserDefinedField { UserDefinedLabel = user01Label, UserDefinedValue = user01Value });
                                }

                                if (user02Value != null)
                                {
                                    userData.Add(new AtcUserDefinedField { UserDefinedLabel = user02Label, UserDefinedValue = user02Value });
                                }
                            }

                            AtcIssuedTool issuedToolData = null;

                            if (!Convert.IsDBNull(dr["EmployeeID"]))
                            {
                                // The issue record gets the serial from this row's device, unless
                                // a legacy record replaces it.
                                issuedToolData = ParseIssuedTool(dr, currentToolId, Convert.ToString(dr["SerialNumber"]));
                            }

                            // PartNumber is copied from the argument instead of being read, since
                            // every row matched it.
                            tempTool = new AtcTool
                            {
                                ToolId = Convert.IsDBNull(dr["LegacyID"]) ? currentToolId : Convert.ToInt32(dr["LegacyID"]),
                                Deactivated = Convert.ToBoolean(dr["Deactivated"]),
                                SerialNumber = Convert.IsDBNull(dr["LegacyID"]) ? Convert.ToString(dr["SerialNumber"]) : Convert.ToString(dr["LegacySerial"]),
                                ToolName = Convert.ToString(dr["Description"]),
                                PartNumber = partNumber,
                                Drawer = Convert.IsDBNull(dr["Drawer"]) ? 0 : Convert.ToInt32(dr["Drawer"]),
                                VerificationRequired = !Convert.IsDBNull(dr["ReturnVerify"]),
                                Tag = Convert.IsDBNull(dr["Tag"]) ? null : Convert.ToString(dr["Tag"]),
                                UserDefinedFields = userData.ToArray(),
                                IssuedToolData = issuedToolData,
                                CalibrationDueDate = Convert.IsDBNull(dr["calDate"]) ? (DateTime?)null : Convert.ToDateTime(dr["calDate"]),
                                InspectionDueDate = Convert.IsDBNull(dr["inspDate"]) ? (DateTime?)null : Convert.ToDateTime(dr["inspDate"]),
                                ToolHasAlias = true
                            };
                        }

                        // The tag and issued joins repeat each status, so each is kept once.
                        if (!Convert.IsDBNull(dr["StatusID"]) && !tempStatusIds.Contains(Convert.ToInt32(dr["StatusID"])))
                        {
                            // Each distinct status is kept once, in the order the rows first show
                            // it.
                            tempStatusIds.Add(Convert.ToInt32(dr["StatusID"]));
                        }
                    }
                }

                // The last tool is never followed by a change of ID, so it is added here.
                if (tempTool != null)
                {
                    tempTool.StatusIds = tempStatusIds.ToArray();
                    resultList.Add(tempTool);
                }

                // Returns an empty array, not null, when no tool matched.
                return resultList.ToArray();
            }
        }

        /// <summary>
        /// Returns the label texts of the two user-defined fields as an array of zero, one or two
        /// entries. An entry is null when its stored text is DBNull.
        /// </summary>
        public string[] GetUserDefinedFieldTitles()
        {
            // NAME is not selected and there is no ORDER BY, so the array positions follow the
            // order the rows come back, not which parameter each row matched.
            using (var command = DalFactory.GetDbCommand(@"SELECT ValueText FROM Parameters AS p
                WHERE p.NAME = @user01 OR p.NAME = @user02;
            ", mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@user01", SqlDbType.NVarChar, ParameterNamesService.ToolUserDefined1LabelService.ToString()));
                command.Parameters.Add(DalFactory.GetDbParameter("@user02", SqlDbType.NVarChar, ParameterNamesService.ToolUserDefined2LabelService.ToString()));

                // The list grows only for rows that exist. If one label row is missing, the result
                // has a single entry.
                var labels = new List<string>();

                using (var dr = command.ExecuteReader())
                {
                    // The first row read, if any, becomes entry 0.
                    if (dr.Read())
                    {
                        var user01Label = Convert.IsDBNull(dr["ValueText"]) ? null : Convert.ToString(dr["ValueText"]);
                        labels.Add(user01Label);
                    }

                    // A second Read gives entry 1 when a second row exists.
                    if (dr.Read())
                    {
                        var user02Label = Convert.IsDBNull(dr["ValueText"]) ? null : Convert.ToString(dr["ValueText"]);
                        labels.Add(user02Label);
                    }
                }

                // The reader is closed by its using block before the array is built and returned.
                return labels.ToArray();
            }
        }

        /// <summary>
        /// Returns issued-tool records for the device with the given serial, or for all devices
        /// when the serial is null or empty. Returns null when there are none.
        /// </summary>
        public AtcIssuedTool[] GetIssuedToolsInSystem(string serialNumber)
        {
            // An empty string is turned into null so that the IS NULL branch of the WHERE clause
            // selects every device. A whitespace-only serial is not changed and is matched as
            // typed.
            if (string.IsNullOrEmpty(serialNumber)) serialNumber = null;

            // Ordered by tool ID, so the records for one tool come back next to each other.
            using (var command = DalFactory.GetDbCommand(@"  SELECT it.ToolID,
                it.IssuedTime,
                it.LocationID,
                it.GenericID,
                it.WorkOrder,
                it.EmployeeID,
                d.SerialNumber,
                lt.LegacyId,
                lt.SerialNumber AS LegacySerial

            FROM IssuedTools AS it

            INNER JOIN Tools AS t ON t.ID = it.ToolID
            INNER JOIN Locations AS l ON l.ID = t.HomeLocationID
            INNER JOIN Devices AS d ON d.InventoryLocationID = l.ID
            LEFT JOIN LegacyTools AS lt ON lt.ToolID = it.ToolID
            
            WHERE d.SerialNumber = @serialNumber OR @serialNumber IS NULL
            ORDER BY it.ToolID
            ", mDbConnection))
            {
                // Null is sent as DBNull.Value, which makes @serialNumber IS NULL true in the
                // query.
                command.Parameters.Add(DalFactory.GetDbParameter("@serialNumber", SqlDbType.NVarChar, serialNumber == null ? (object)DBNull.Value : serialNumber));

                var result = new List<AtcIssuedTool>();

                // Each row becomes one record. A tool issued more than once, or joined to several
                // devices, yields several records.
                using (var dr = command.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        var toolId = Convert.ToInt32(dr["ToolID"]);

                        // The device serial is passed in, and ParseIssuedTool swaps in the legacy
                        // ID and serial when a legacy record exists.
                        var tool = ParseIssuedTool(dr, toolId, Convert.ToString(dr["SerialNumber"]));

                        result.Add(tool);
                    }
                }

                // Returns null rather than an empty array when nothing is issued.
                return result.Count > 0 ? result.ToArray() : null;
            }
        }

        /// <summary>
        /// Reads every row of the current result set and assigns each ValueText to label 1 or label
        /// 2 by its NAME. This leaves the reader at the end of that set, so the caller must call
        /// NextResult before reading the tool rows.
        /// </summary>
        private static void ReadUserFieldLabels(DbDataReader dr, ref string user01Label, ref string user02Label)
        {
            while (dr.Read())
            {
                // DBNull label text becomes null.
                var label = Convert.IsDBNull(dr["ValueText"]) ? null : Convert.ToString(dr["ValueText"]);
                // The name comparison ignores case. Any row that is not label 1 is taken as label
                // 2, and a later row overwrites an earlier one for the same label.
                if (string.Equals(Convert.ToString(dr["NAME"]), ParameterNamesService.ToolUserDefined1LabelService.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    user01Label = label;
                }
                else
                {
                    user02Label = label;
                }
            }
        }

        // can parse issued tool but throws an exception if no data is present
        private static AtcIssuedTool ParseIssuedTool(DbDataReader dr, int toolId, string serialNumber)
        {
            // Maps the issue columns of the reader's current row. That row must contain LegacyID,
            // LegacySerial, LocationID, GenericID, IssuedTime, WorkOrder and EmployeeID. The
            // legacy ID and serial replace the given values whenever a legacy record exists.
            // LocationID and GenericID become ParentId and ChildId, each null when absent.
            return new AtcIssuedTool
            {
                ToolId = Convert.IsDBNull(dr["LegacyID"]) ? toolId : Convert.ToInt32(dr["LegacyID"]),
                SerialNumber = Convert.IsDBNull(dr["LegacyID"]) ? serialNumber : Convert.ToString(dr["LegacySerial"]),
                ParentId = Convert.IsDBNull(dr["LocationID"]) ? (int?)null : Convert.ToInt32(dr["LocationID"]),
                ChildId = Convert.IsDBNull(dr["GenericID"]) ? (int?)null : Convert.ToInt32(dr["GenericID"]),
                DateIssued = Convert.ToDateTime(dr["IssuedTime"]),
                WorkOrder = Convert.IsDBNull(dr["WorkOrder"]) ? null : Convert.ToString(dr["WorkOrder"]),
                EmployeeId = Convert.ToInt32(dr["EmployeeID"])
            };
        }

        /// <summary>
        /// Inserts one ToolStatus row for the tool, status and employee, stamped with the current
        /// UTC time. Nothing here checks for an existing row with the same status.
        /// </summary>
        public void AddStatusToTool(int toolId, int statusId, int employeeId)
        {
            using (var command = DalFactory.GetDbCommand(@"
            INSERT INTO ToolStatus
            (
                ToolID,
                StatusID,
                EmployeeID,
                DateApplied                
            )
            VALUES
            (
                @toolId,
                @statusId,
                @employeeId,
                @dateApplied
            )
            ", mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@toolId", SqlDbType.Int, toolId));
                command.Parameters.Add(DalFactory.GetDbParameter("@statusId", SqlDbType.Int, statusId));
                command.Parameters.Add(DalFactory.GetDbParameter("@employeeId", SqlDbType.Int, employeeId));
                // DateApplied is taken from DateTime.UtcNow, so the stored time is UTC, not the
                // server's local time.
                command.Parameters.Add(DalFactory.GetDbParameter("@dateApplied", SqlDbType.DateTime, DateTime.UtcNow));

                // The row count that ExecuteNonQuery returns is not checked.
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserts one Tags row linking the tag text to the tool. Calling it twice adds two rows
        /// unless the database refuses the second.
        /// </summary>
        public void AddTagToTool(int toolId, string tag)
        {
            using (var command = DalFactory.GetDbCommand(@"
            INSERT INTO Tags
            (
                ToolID,
                Tag
            )
            VALUES
            (
                @toolId,
                @tag
            )
            ", mDbConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@toolId", SqlDbType.Int, toolId));
                // The tag is bound as NVarChar.
                command.Parameters.Add(DalFactory.GetDbParameter("@tag", SqlDbType.NVarChar, tag));

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns employees with their access flag and permanent badge. Passing false returns only
        /// active employees, and passing true returns active and deactivated ones. The array is
        /// empty when none match.
        /// </summary>
        public AtcEmployee[] GetEmployees(bool deactivated)
        {
            // Temporary badges are excluded in the join. An employee with several permanent badges
            // or access rows yields one entry per joined row.
            using (var command = DalFactory.GetDbCommand(@"  SELECT e.ID,
                e.CustomerID,
                e.Title,
                e.FirstName,
                e.MiddleInitial,
                e.LastName,
                e.Deactivated,
                e.Email,
                e.UserName,
                ea.ForcePwChange,
                b.Badge

            FROM Employees AS e

            LEFT JOIN EmployeeAccess AS ea ON ea.EmployeeID = e.ID
            LEFT JOIN Badges AS b ON b.EmployeeID = e.ID AND b.Temporary = 0
            
            WHERE e.Deactivated = 0 OR (e.Deactivated = 1 AND @deactivated = 1)
            ", mDbConnection))
            {
                // The bit parameter decides the second half of the WHERE clause: when it is 0,
                // only the Deactivated = 0 rows pass.
                command.Parameters.Add(DalFactory.GetDbParameter("@deactivated", SqlDbType.Bit, deactivated));

                var result = new List<AtcEmployee>();

                using (var dr = command.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // Each row becomes its own employee object, and no merging by ID is done.
                        var employee = ParseEmployee(dr);

                        result.Add(employee);
                    }
                }

                // Returns an empty array, not null, when no employee matches.
                return result.ToArray();
            }
        }

        /// <summary>
        /// Returns the employee with the given internal ID, or null when there is none. When the
        /// joins produce several rows, only the first one is used.
        /// </summary>
        public AtcEmployee GetEmployeeByEmployeeId(int employeeId)
        {
            using (var command = DalFactory.GetDbCommand(@"  SELECT e.ID,
                e.CustomerID,
                e.Title,
                e.FirstName,
                e.MiddleInitial,
                e.LastName,
                e.Deactivated,
                e.Email,
                e.UserName,
                ea.ForcePwChange,
                b.Badge

            FROM Employees AS e

            LEFT JOIN EmployeeAccess AS ea ON ea.EmployeeID = e.ID
            LEFT JOIN Badges AS b ON b.EmployeeID = e.ID AND b.Temporary = 0
            
            WHERE e.ID = @employeeId
            ", mDbConnection))
            {
                // The internal ID is bound as an Int parameter.
                command.Parameters.Add(DalFactory.GetDbParameter("@employeeId", SqlDbType.Int, employeeId));

                using (var dr = command.ExecuteReader())
                {
                    // Read() returning false means no such employee. Otherwise the first row is
                    // parsed.
                    return dr.Read() ? ParseEmployee(dr) : null;
                }
            }
        }

        /// <summary>
        /// Looks up an employee by CustomerID. Returns null for blank input or when there is no
        /// match, and uses the first row when there are several.
        /// </summary>
        public AtcEmployee GetEmployeeByEmployeeNumber(string customerId)
        {
            // Blank or whitespace input returns null before any query runs.
            if (string.IsNullOrWhiteSpace(customerId)) return null;

            using (var command = DalFactory.GetDbCommand(@"  SELECT e.ID,
                e.CustomerID,
                e.Title,
                e.FirstName,
                e.MiddleInitial,
                e.LastName,
                e.Deactivated,
                e.Email,
                e.UserName,
                ea.ForcePwChange,
                b.Badge

            FROM Employees AS e

            LEFT JOIN EmployeeAccess AS ea ON ea.EmployeeID = e.ID
            LEFT JOIN Badges AS b ON b.EmployeeID = e.ID AND b.Temporary = 0
            
            WHERE e.CustomerID = @customerId
            ", mDbConnection))
            {
                // The employee number is compared as NVarChar text.
                command.Parameters.Add(DalFactory.GetDbParameter("@customerId", SqlDbType.NVarChar, customerId));

                using (var dr = command.ExecuteReader())
                {
                    // Only the first matching row is parsed.
                    return dr.Read() ? ParseEmployee(dr) : null;
                }
            }
        }

        /// <summary>
        /// Maps one employee row. Nullable text columns become null, the password and admin profile
        /// are always null, and a missing access row leaves ForcePasswordChange false.
        /// </summary>
        private static AtcEmployee ParseEmployee(DbDataReader dr)
        {
            // ID and Deactivated are read without null checks, so those columns must be present
            // and non-null.
            return new AtcEmployee
            {
                EmployeeId = Convert.ToInt32(dr["ID"]),
                EmployeeNumber = Convert.IsDBNull(dr["CustomerID"]) ? null : Convert.ToString(dr["CustomerID"]),
                UserName = Convert.IsDBNull(dr["UserName"]) ? null : Convert.ToString(dr["UserName"]),
                Password = null,
                ForcePasswordChange = !Convert.IsDBNull(dr["ForcePwChange"]) && Convert.ToBoolean(dr["ForcePwChange"]),
                BadgeNumber = Convert.IsDBNull(dr["Badge"]) ? null : Convert.ToString(dr["Badge"]),
                Title = Convert.IsDBNull(dr["Title"]) ? null : Convert.ToString(dr["Title"]),
                FirstName = Convert.IsDBNull(dr["FirstName"]) ? null : Convert.ToString(dr["FirstName"]),
                MiddleInitial = Convert.IsDBNull(dr["MiddleInitial"]) ? null : Convert.ToString(dr["MiddleInitial"]),
                LastName = Convert.IsDBNull(dr["LastName"]) ? null : Convert.ToString(dr["LastName"]),
                Deactivated = Convert.ToBoolean(dr["Deactivated"]),
                AdminProfile = null,
                Email = Convert.IsDBNull(dr["Email"]) ? null : Convert.ToString(dr["Email"])
            };
        }

        /// <summary>
        /// Returns event-log entries whose ID lies between fromIndex and toIndex, both ends
        /// included. Returns null when there are none, which includes any call with fromIndex
        /// greater than toIndex.
        /// </summary>
        public AtcLogEvent[] GetEventLogs(int fromIndex, int toIndex)
        {
            // The device serial comes from the event's source location through left joins, so
            // events without a source keep their rows but have no serial. No ORDER BY is given.
            using (var command = DalFactory.GetDbCommand(@"  SELECT e.ID,
                e.EventTime,
                e.ActionID,
                e.ToolID,
                d.SerialNumber,
                lt.LegacyID,
                lt.SerialNumber AS LegacySerial,
                e.EmployeeID,
                e.LocationDestID,
                e.LocationGenericID,
                e.Drawer,
                e.AffectedEmployeeID,
                e.WorkOrder,
                e.Data

            FROM EventLog AS e 

            LEFT JOIN Locations AS l ON l.ID = e.LocationSourceID
            LEFT JOIN Devices AS d ON d.InventoryLocationID = l.ID
            LEFT JOIN LegacyTools AS lt ON lt.ToolID = e.ToolID
            
            WHERE e.ID >= @fromIndex AND e.ID <= @toIndex
            ", mDbConnection))
            {
                // Both ends of the range are bound as Int.
                command.Parameters.Add(DalFactory.GetDbParameter("@fromIndex", SqlDbType.Int, fromIndex));
                command.Parameters.Add(DalFactory.GetDbParameter("@toIndex", SqlDbType.Int, toIndex));

                var result = new List<AtcLogEvent>();

                using (var dr = command.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // Each row maps to one event through the same parser used by the date
                        // query.
                        var logEvent = ParseLogEvent(dr);

                        result.Add(logEvent);
                    }
                }

                // An empty range gives null, not an empty array.
                return result.Count > 0 ? result.ToArray() : null;
            }
        }

        /// <summary>
        /// Returns events between fromDate and toDate, both ends included, keeping only those whose
        /// ActionID is in filter. A null filter keeps every event. Returns null when none remain.
        /// </summary>
        public AtcLogEvent[] GetEventLogRangeByDates(DateTime fromDate, DateTime toDate, int[] filter)
        {
            using (var command = DalFactory.GetDbCommand(@"  SELECT e.ID,
                e.EventTime,
                e.ActionID,
                e.ToolID,
                d.SerialNumber,
                lt.LegacyID,
                lt.SerialNumber AS LegacySerial,
                e.EmployeeID,
                e.LocationDestID,
                e.LocationGenericID,
                e.Drawer,
                e.AffectedEmployeeID,
                e.WorkOrder,
                e.Data

            FROM EventLog AS e 

            LEFT JOIN Locations AS l ON l.ID = e.LocationSourceID
            LEFT JOIN Devices AS d ON d.InventoryLocationID = l.ID
            LEFT JOIN LegacyTools AS lt ON lt.ToolID = e.ToolID
            
            WHERE e.EventTime >= @fromDate AND e.EventTime <= @toDate
            ", mDbConnection))
            {
                // The dates are bound as DateTime with no time-zone change, so they must use the
                // same clock as the stored EventTime.
                command.Parameters.Add(DalFactory.GetDbParameter("@fromDate", SqlDbType.DateTime, fromDate));
                command.Parameters.Add(DalFactory.GetDbParameter("@toDate", SqlDbType.DateTime, toDate));

                var result = new List<AtcLogEvent>();

                using (var dr = command.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // The filter runs in memory after each row is read, so every event in the
                        // date range is still fetched. An empty filter array rejects every row,
                        // and the method then returns null.
                        if (filter == null || filter.Contains(Convert.ToInt32(dr["ActionID"])))
                        {
                            result.Add(ParseLogEvent(dr));
                        }
                    }
                }

                // Returns null when no event passes the range and the filter.
                return result.Count > 0 ? result.ToArray() : null;
            }
        }

        /// <summary>
        /// Maps one event-log row. ID, EventTime and ActionID must be non-null, and every other
        /// column becomes null when absent.
        /// </summary>
        private static AtcLogEvent ParseLogEvent(DbDataReader dr)
        {
            // ToolId and SerialNumber are both null when the event has no tool. Otherwise the
            // legacy ID and serial replace the internal ID and the device serial whenever a legacy
            // record exists.
            return new AtcLogEvent
            {
                EventId = Convert.ToInt32(dr["ID"]),
                EventTime = Convert.ToDateTime(dr["EventTime"]),
                ActionId = Convert.ToInt32(dr["ActionID"]),
                ToolId = Convert.IsDBNull(dr["ToolID"]) ? (int?)null : (Convert.IsDBNull(dr["LegacyID"]) ? Convert.ToInt32(dr["ToolID"]) : Convert.ToInt32(dr["LegacyID"])),
                SerialNumber = Convert.IsDBNull(dr["ToolID"]) ? null : (Convert.IsDBNull(dr["LegacyID"]) ? Convert.ToString(dr["SerialNumber"]) : Convert.ToString(dr["LegacySerial"])),
                EmployeeId = Convert.IsDBNull(dr["EmployeeID"]) ? (int?)null : Convert.ToInt32(dr["EmployeeID"]),
                ParentId = Convert.IsDBNull(dr["LocationDestID"]) ? (int?)null : Convert.ToInt32(dr["LocationDestID"]),
                ChildId = Convert.IsDBNull(dr["LocationGenericID"]) ? (int?)null : Convert.ToInt32(dr["LocationGenericID"]),
                Drawer = Convert.IsDBNull(dr["Drawer"]) ? (int?)null : Convert.ToInt32(dr["Drawer"]),
                AffectedEmployeeId = Convert.IsDBNull(dr["AffectedEmployeeID"]) ? (int?)null : Convert.ToInt32(dr["AffectedEmployeeID"]),
                WorkOrder = Convert.IsDBNull(dr["WorkOrder"]) ? null : Convert.ToString(dr["WorkOrder"]),
                Data = Convert.IsDBNull(dr["Data"]) ? null : Convert.ToString(dr["Data"])
            };
        }

        /// <summary>
        /// Returns the ID of every event-log row, in the order the database gives them, as an array
        /// that is empty when the log is empty.
        /// </summary>
        public int[] GetEventlogIds()
        {
            // There is no WHERE clause, so every row in the table is read into memory.
            using (var command = DalFactory.GetDbCommand(@"SELECT ID FROM EventLog
            ", mDbConnection))
            {
                var result = new List<int>();

                using (var dr = command.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // Each ID is added as read, with no filtering or sorting.
                        var id = Convert.ToInt32(dr["ID"]);
                        result.Add(id);
                    }
                }

                return result.ToArray();
            }
        }

        /// <summary>
        /// Closes the connection passed to the constructor. Any later query on this object or on
        /// that connection runs against a closed connection.
        /// </summary>
        public void Dispose()
        {
            // The null check allows construction with a null connection. The connection is closed,
            // not disposed.
            if (mDbConnection != null) mDbConnection.Close();
        }
    }

#pragma warning restore 1570
}
