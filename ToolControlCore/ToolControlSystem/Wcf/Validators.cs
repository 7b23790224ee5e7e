/*
 * Checks employee, location, part and tool updates, and returns every rule they break as a list of
 * ValidationError instead of throwing. Each validator first applies the rules that need only the
 * update itself. Then, if it has a connection (and, for locations, parts and tools, checkDatabase
 * is set), it runs COUNT queries through ValidationQueries.Any. A missing employee or location, or
 * an empty tool update, ends that item's checks early; otherwise errors accumulate. The classes
 * hold no state.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using ToolControlDatabase.ChangeLogging;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Counting queries the validators run on the caller's connection (and transaction).
    /// </summary>
    internal static class ValidationQueries
    {
        public static bool Any(DbConnection connection, string sql, params (string Name, object Value)[] parameters)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                foreach (var (name, value) in parameters)
                {
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = name;
                    // ADO.NET providers do not send a parameter whose Value is null as SQL NULL,
                    // so null is replaced by DBNull.Value.
                    parameter.Value = value ?? DBNull.Value;
                    command.Parameters.Add(parameter);
                }
                // Every query passed in is a SELECT COUNT(*), so any count above zero means at
                // least one conflicting row exists.
                return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
            }
        }
    }

    /// <summary>
    /// Rules for an employee's sign-in data: the logins and badges that identify the employee.
    /// </summary>
    public static class WcfEmployeeUpdateValidator
    {
        public static List<ValidationError> ValidateAuthorization(WcfEmployeeUpdate update, LogInfo logInfo)
        {
            var errors = new List<ValidationError>();
            var employee = update.Employee;
            // With no employee record there is nothing to check, so the result is an empty list
            // rather than an error.
            if (employee == null)
                return errors;

            // A password hash with no usable user name cannot be signed in with. Whitespace-only
            // user names count as missing.
            if (!string.IsNullOrEmpty(update.EmployeeAccess?.PwHash) && string.IsNullOrWhiteSpace(employee.UserName))
                errors.Add(new ValidationError(employee.Id, ValidationErrorTypes.ValidLoginRequired, FieldTypes.SqlPassword, null,
                    "a password needs a user name"));

            // Compares against the employee making the change, taken from logInfo.
            if (employee.Deactivated && employee.Id == logInfo.EmployeeId)
                errors.Add(new ValidationError(employee.Id, ValidationErrorTypes.ValidLoginRequired, FieldTypes.SerialNumber, employee.UserName,
                    "employees cannot deactivate themselves"));

            var temporary = employee.TemporaryBadge?.Badge;
            // A null or blank temporary badge skips this check, because the first test fails.
            if (!string.IsNullOrWhiteSpace(temporary) && temporary == employee.Badge)
                errors.Add(new ValidationError(employee.Id, ValidationErrorTypes.IdCardConflict, FieldTypes.SerialNumber, temporary,
                    "the temporary badge is the employee's own badge"));

            // Without a connection, only the rules above are applied.
            if (logInfo.DbConnection == null)
                return errors;

            // The ID <> @id filter leaves out the employee's own row, so saving an unchanged user
            // name is not a conflict.
            if (!string.IsNullOrWhiteSpace(employee.UserName) && ValidationQueries.Any(logInfo.DbConnection,
                    "SELECT COUNT(*) FROM Employees WHERE UserName = @userName AND ID <> @id", ("@userName", employee.UserName), ("@id", employee.Id)))
                errors.Add(new ValidationError(employee.Id, ValidationErrorTypes.IdCardConflict, FieldTypes.SerialNumber, employee.UserName,
                    "user name already in use"));

            // Blank badges are dropped, so this runs zero, one or two queries, and each badge is
            // checked against other employees' rows.
            foreach (var badge in new[] { employee.Badge, temporary }.Where(b => !string.IsNullOrWhiteSpace(b)))
            {
                if (ValidationQueries.Any(logInfo.DbConnection,
                        "SELECT COUNT(*) FROM Badges WHERE Badge = @badge AND EmployeeID <> @id", ("@badge", badge), ("@id", employee.Id)))
                    errors.Add(new ValidationError(employee.Id, ValidationErrorTypes.IdCardConflict, FieldTypes.SerialNumber, badge,
                        "badge already in use"));
            }

            return errors;
        }
    }

    /// <summary>
    /// Rules for one location of a location update.
    /// </summary>
    public static class WcfLocationUpdateValidator
    {
        /// <summary>
        /// deactivatingDevice marks the locations of a device being deactivated; their tools are
        /// moved off by the deactivation itself, so tools left at them are no error.
        /// </summary>
        public static List<ValidationError> Validate(WcfLocationUpdate update, DbConnection connection, bool checkDatabase, bool deactivatingDevice)
        {
            var errors = new List<ValidationError>();
            var location = update.Location;
            if (location == null)
            {
                // The error is reported under id -1 because there is no location to take an id
                // from.
                errors.Add(new ValidationError(-1, ValidationErrorTypes.NotApplicable, FieldTypes.SerialNumber, null, "no location"));
                return errors;
            }

            if (string.IsNullOrWhiteSpace(location.Name))
                errors.Add(new ValidationError(location.Id, ValidationErrorTypes.NotApplicable, FieldTypes.SerialNumber, location.Name,
                    "a location needs a name"));

            // Ids of zero or below mark locations not yet stored.
            bool isNew = location.Id <= 0;
            // Only new locations must name a parent, and organizations are exempt, since they can
            // sit at the top of the tree.
            if (update.ParentId == null && isNew && location.LocationType != LocationTypes.Organization)
                errors.Add(new ValidationError(location.Id, ValidationErrorTypes.NotApplicable, FieldTypes.SerialNumber, null,
                    "a new location needs a parent"));
            // For example, existing location 12 with ParentId 12 is rejected. New locations have
            // no real id yet, so they are not compared.
            if (update.ParentId != null && update.ParentId == location.Id && !isNew)
                errors.Add(new ValidationError(location.Id, ValidationErrorTypes.NotApplicable, FieldTypes.SerialNumber, update.ParentId.ToString(),
                    "a location cannot be its own parent"));

            // Both the flag and a connection are needed before any query runs.
            if (!checkDatabase || connection == null)
                return errors;

            // The customer id must be unique among other locations, and the location's own row is
            // excluded by id.
            if (!string.IsNullOrWhiteSpace(location.CustomerId) && ValidationQueries.Any(connection,
                    "SELECT COUNT(*) FROM Locations WHERE CustomerID = @customerId AND ID <> @id", ("@customerId", location.CustomerId), ("@id", location.Id)))
                errors.Add(new ValidationError(location.Id, ValidationErrorTypes.IdCardConflict, FieldTypes.SerialNumber, location.CustomerId,
                    "customer id already in use"));

            // The query checks whether the proposed parent is listed as a descendant of this
            // location. For example, moving 5 under 9 fails when 9 already lies below 5. The
            // self-parent case is left to the check above.
            if (!isNew && update.ParentId != null && update.ParentId != location.Id && ValidationQueries.Any(connection,
                    "SELECT COUNT(*) FROM LocationsClosure WHERE Ancestor = @id AND Descendant = @parentId", ("@id", location.Id), ("@parentId", update.ParentId)))
                errors.Add(new ValidationError(location.Id, ValidationErrorTypes.NotApplicable, FieldTypes.SerialNumber, update.ParentId.ToString(),
                    "a location cannot be moved below itself"));

            // Deactivating an existing location is refused while active tools have it as their
            // home, unless a device deactivation is moving those tools off.
            if (location.Deactivated && !isNew && !deactivatingDevice && ValidationQueries.Any(connection,
                    "SELECT COUNT(*) FROM Tools WHERE HomeLocationID = @id AND Deactivated = 0", ("@id", location.Id)))
                errors.Add(new ValidationError(location.Id, ValidationErrorTypes.ToolControlled, FieldTypes.ToolID, location.Id.ToString(),
                    "active tools still have this home location"));

            return errors;
        }
    }

    /// <summary>
    /// Rules for a part a device reports, before it becomes a default and master tool.
    /// </summary>
    public static class WcfDefaultToolValidator
    {
        public static List<ValidationError> Validate(WcfNewToolMasterInfo part, DbConnection connection, bool checkDatabase)
        {
            var errors = new List<ValidationError>();
            // Errors in this validator use id -1 because the part has no id yet. The unit error
            // below is the exception and uses the unit id.
            if (string.IsNullOrWhiteSpace(part.PartNumber))
                errors.Add(new ValidationError(-1, ValidationErrorTypes.NotApplicable, FieldTypes.SerialNumber, part.PartNumber, "a part number is required"));
            // Catches issue behaviour values that do not belong to the enum, such as a number cast
            // from an int.
            if (!Enum.IsDefined(typeof(IssueBehavior), part.IssueBehavior))
                errors.Add(new ValidationError(-1, ValidationErrorTypes.NotApplicable, FieldTypes.SerialNumber, part.IssueBehavior.ToString(),
                    $"unknown issue behavior for part {part.PartNumber}"));
            // The unit must already exist. Its error is typed StaleUpdate and carries the unit id.
            if (checkDatabase && connection != null
                && !ValidationQueries.Any(connection, "SELECT COUNT(*) FROM Units WHERE ID = @id", ("@id", part.UnitsId)))
                errors.Add(new ValidationError(part.UnitsId, ValidationErrorTypes.StaleUpdate, FieldTypes.SerialNumber, part.UnitsId.ToString(),
                    $"unknown unit for part {part.PartNumber}"));
            return errors;
        }
    }

    /// <summary>
    /// Rules for a batch of tool updates from one source location (a device, or the root for
    /// admin clients).
    /// </summary>
    public static class WcfToolUpdateValidator
    {
        public static List<ValidationError> Validate(List<WcfToolUpdate> updates, DbConnection connection, bool checkDatabase,
            IUserDefinedFieldCacheProvider udfCache, int updateSourceLocationId)
        {
            var errors = new List<ValidationError>();
            // Without a cache there are no tool fields, so the numeric checks below are skipped.
            var toolFields = udfCache?.GetUserDefinedFieldCache(UserDefinedFieldTargets.Tool) ?? new List<WcfUserDefinedField>();

            foreach (var update in updates)
            {
                var tool = update.Tool;
                // An update with nothing to apply is rejected and not checked further.
                // UpdateIssuedTool alone counts as content, since a null IssuedTool with it means
                // a return.
                if (tool == null && !update.UpdateIssuedTool && update.ToolStatuses == null && update.ToolMaintenances == null && update.KitTools == null)
                {
                    errors.Add(new ValidationError(update.ToolID, ValidationErrorTypes.NotApplicable, FieldTypes.ToolID, update.ToolID.ToString(), "empty tool update"));
                    continue;
                }

                if (tool != null)
                {
                    // A tool id of zero or below is not compared, so the body may omit its id.
                    if (tool.ID > 0 && tool.ID != update.ToolID)
                        errors.Add(new ValidationError(update.ToolID, ValidationErrorTypes.StaleUpdate, FieldTypes.ToolID, tool.ID.ToString(),
                            "the tool does not match the update"));
                    if (tool.Quantity < 0)
                        errors.Add(new ValidationError(update.ToolID, ValidationErrorTypes.NotApplicable, FieldTypes.ToolID, tool.Quantity.ToString(CultureInfo.InvariantCulture),
                            "the quantity cannot be negative"));
                    // A null ParentToolID never equals the tool id, so tools outside a kit pass.
                    if (tool.ParentToolID == update.ToolID)
                        errors.Add(new ValidationError(update.ToolID, ValidationErrorTypes.NotApplicable, FieldTypes.ToolParentIdentifier, tool.ParentToolID.ToString(),
                            "a tool cannot be its own kit"));
                    var userValues = new[] { tool.User01, tool.User02 };
                    // User01 and User02 pair with the first two tool fields in cache order. With
                    // one cached field, only User01 is checked.
                    for (int i = 0; i < Math.Min(2, toolFields.Count); i++)
                    {
                        // Invariant parsing with NumberStyles.Number accepts "1,234.5" but rejects
                        // "1.234,5". Empty values are allowed.
                        if (toolFields[i].DataType == UserDefinedFieldDataTypes.Numeric && !string.IsNullOrEmpty(userValues[i])
                            && !decimal.TryParse(userValues[i], NumberStyles.Number, CultureInfo.InvariantCulture, out _))
                            errors.Add(new ValidationError(update.ToolID, ValidationErrorTypes.NotApplicable, FieldTypes.ToolID, userValues[i],
                                $"{toolFields[i].Title} must be a number"));
                    }
                }

                // Issue details are checked only when the update applies them, and a null
                // IssuedTool here is a return, so it has nothing to check.
                var issued = update.UpdateIssuedTool ? update.IssuedTool : null;
                if (issued != null)
                {
                    // Exactly one target is allowed: having both or neither set is an error.
                    if ((issued.EmployeeId == null) == (issued.LocationId == null))
                        errors.Add(new ValidationError(update.ToolID, ValidationErrorTypes.NotApplicable, FieldTypes.ToolID, update.ToolID.ToString(),
                            "a tool is issued to either an employee or a location"));
                    if (issued.Quantity <= 0)
                        errors.Add(new ValidationError(update.ToolID, ValidationErrorTypes.NotApplicable, FieldTypes.ToolID, issued.Quantity.ToString(CultureInfo.InvariantCulture),
                            "the issued quantity must be positive"));
                }

                // A null kit list means no kit change, so it is treated as empty.
                foreach (var kitTool in update.KitTools ?? new WcfToolsParentChild[0])
                {
                    if (kitTool.ChildId == kitTool.ParentId)
                        errors.Add(new ValidationError(kitTool.ChildId, ValidationErrorTypes.NotApplicable, FieldTypes.ToolParentIdentifier, kitTool.ParentId.ToString(),
                            "a tool cannot be part of itself"));
                }

                // The inner join matches only tools sitting at some device's inventory location.
                // For example, tool 7 at device location 30 passes when the source is 30 and fails
                // when it is 12. Tools not at a device, and updates with ids of zero or below, are
                // not checked.
                if (checkDatabase && connection != null && update.ToolID > 0 && ValidationQueries.Any(connection,
                        "SELECT COUNT(*) FROM Tools AS t INNER JOIN Devices AS d ON d.InventoryLocationID = t.DeviceLocationID " +
                        "WHERE t.ID = @toolId AND t.DeviceLocationID <> @sourceLocationId", ("@toolId", update.ToolID), ("@sourceLocationId", updateSourceLocationId)))
                    errors.Add(new ValidationError(update.ToolID, ValidationErrorTypes.ToolControlled, FieldTypes.ToolID, update.ToolID.ToString(),
                        "tool controlled by another device"));
            }

            // Errors from all updates in the batch come back in one list, in update order.
            return errors;
        }
    }
}
