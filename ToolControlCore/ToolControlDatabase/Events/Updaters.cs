/*
 * Validates and saves one-row changes to the Notifications, Reports, ScheduledReports, Shifts,
 * LocalFileServers and Customizations tables, each class supplying its table, id, description and
 * field checks to a shared base updater. AbstractRowUpdater turns an update into a delete, an
 * insert or an in-place update, deciding by IsDeleting and by whether Previous holds stored state.
 * After an insert it writes the new identity back into the update object, so the caller's object
 * carries the assigned id. Its validation runs the subclass's ValidateFields and then, when
 * database checking is on, reports a stale update for a nonzero id whose row is gone.
 * CustomizationUpdater follows the same pattern directly on the base class, with its id nested
 * inside the update's Customization.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.UpdateManagers
{
    /// <summary>
    /// An update to one row of a table keyed by an identity ID: a new object (id 0) is inserted
    /// and given its id, a stored one is changed, or deleted when the update says so.
    /// </summary>
    public abstract class AbstractRowUpdater<T> : AbstractDbUpdater<T> where T : class
    {
        protected AbstractRowUpdater(T update, bool checkDatabase) : base(update, checkDatabase)
        {
        }

        /// <summary>
        /// The name is interpolated straight into SQL by ReadStored, so subclasses return fixed
        /// table names.
        /// </summary>
        protected abstract string Table { get; }

        /// <summary>
        /// Called only after an insert, with the identity that DbRows.Insert returned.
        /// </summary>
        protected abstract void SetId(int id);

        /// <summary>
        /// Properties of the update that are not columns.
        /// </summary>
        protected virtual string[] SkipColumns => new[] { "Delete" };

        /// <summary>
        /// Id 0 marks an object that was never saved, so no query runs and null comes back.
        /// Otherwise it returns the row with that ID, or null when none exists.
        /// </summary>
        protected override T ReadStored(DbConnection dbConnection) =>
            Id == 0 ? null : DbRows.Query<T>(dbConnection, $"SELECT * FROM {Table} WHERE ID = @id", "@id", Id).FirstOrDefault();

        protected override void Write(LogInfo logInfo)
        {
            // Deletion is tested first, so a deleting update never reaches the insert branch, even
            // when Previous is null.
            if (IsDeleting)
            {
                DbRows.Delete(logInfo.DbConnection, Table, "ID", Id);
            }
            else if (Previous == null)
            {
                // With no previous state the object is inserted with ID as the key column, and the
                // SkipColumns properties are left out.
                SetId(DbRows.Insert(logInfo.DbConnection, Table, mUpdate, "ID", SkipColumns));
            }
            else
            {
                DbRows.Update(logInfo.DbConnection, Table, mUpdate, "ID", SkipColumns);
            }
        }

        /// <summary>
        /// With the database checked, a change to an object that is no longer stored is stale.
        /// </summary>
        protected override IEnumerable<ValidationError> ValidateUpdate(LogInfo logInfo)
        {
            // ToList runs the lazy ValidateFields iterator so that the stale error can be appended
            // to its results.
            var errors = ValidateFields(logInfo).ToList();
            // A new object (id 0) cannot be stale, and deletes are exempt, so deleting an already
            // missing row is not reported here. Example: an update for id 12 whose row another
            // client removed yields "Notifications 12 no longer exists".
            if (mCheckDatabase && Id != 0 && !IsDeleting && ReadStored(logInfo.DbConnection) == null)
            {
                errors.Add(Error(ValidationErrorTypes.StaleUpdate, Id.ToString(), $"{Table} {Id} no longer exists"));
            }
            return errors;
        }

        protected virtual IEnumerable<ValidationError> ValidateFields(LogInfo logInfo) => Enumerable.Empty<ValidationError>();

        protected ValidationError Error(ValidationErrorTypes type, string value, string description) =>
            new ValidationError(Id, type, FieldTypes.SerialNumber, value, description);
    }

    public class NotificationUpdater : AbstractRowUpdater<WcfNotificationUpdate>
    {
        public NotificationUpdater(WcfNotificationUpdate update, bool checkDatabase) : base(update, checkDatabase)
        {
        }

        protected override string Table => "Notifications";
        protected override EventLogDataTypes DataType => EventLogDataTypes.AddressBook;
        protected override int Id => mUpdate.Id;
        protected override bool IsDeleting => mUpdate.Delete;
        protected override void SetId(int id) => mUpdate.Id = id;

        protected override string Describe(WcfNotificationUpdate state) =>
            $"Notification {state.Id}: status type {state.StatusTypeId} at location {state.LocationId} to employee {state.EmployeeId} group {state.GroupId}";

        /// <summary>
        /// One recipient, an employee or a group; the same recipient once per status and location.
        /// </summary>
        protected override IEnumerable<ValidationError> ValidateFields(LogInfo logInfo)
        {
            // A delete needs only its id, so none of the field checks apply.
            if (mUpdate.Delete)
            {
                yield break;
            }
            // The test is true when both are null or both are set. Employee 7 with group null
            // passes, while employee 7 with group 3 fails, and so does neither.
            if ((mUpdate.EmployeeId == null) == (mUpdate.GroupId == null))
            {
                yield return Error(ValidationErrorTypes.Required, null, "Exactly one of employee and group is required");
            }
            if (mUpdate.LocationId <= 0 || mUpdate.StatusTypeId <= 0)
            {
                yield return Error(ValidationErrorTypes.Required, null, "Location and status type are required");
            }
            // Reads every notification and compares in memory. Skipping its own id lets an
            // unchanged row be saved again. Nullable ints compare equal when both are null, so two
            // group-only rows for the same group collide.
            if (mCheckDatabase && new NotificationsDb(logInfo.DbConnection).GetListOfAll().Any(n => n.Id != mUpdate.Id && n.LocationId == mUpdate.LocationId &&
                    n.StatusTypeId == mUpdate.StatusTypeId && n.EmployeeId == mUpdate.EmployeeId && n.GroupId == mUpdate.GroupId))
            {
                yield return Error(ValidationErrorTypes.Conflict, null, "The recipient is already notified of this status at this location");
            }
        }
    }

    public class ReportUpdater : AbstractRowUpdater<WcfReport>
    {
        public ReportUpdater(WcfReport update, bool checkDatabase) : base(update, checkDatabase)
        {
        }

        protected override string Table => "Reports";
        protected override EventLogDataTypes DataType => EventLogDataTypes.Definition;
        protected override int Id => mUpdate.Id;
        protected override void SetId(int id) => mUpdate.Id = id;
        protected override string Describe(WcfReport state) => $"Report {state.Id}: type {state.ReportType}, {state.Data?.Length ?? 0} characters";

        protected override IEnumerable<ValidationError> ValidateFields(LogInfo logInfo)
        {
            if (string.IsNullOrWhiteSpace(mUpdate.Data))
            {
                yield return Error(ValidationErrorTypes.Required, null, "A report needs its definition");
            }
        }
    }

    public class ScheduledReportUpdater : AbstractRowUpdater<WcfScheduledReport>
    {
        public ScheduledReportUpdater(WcfScheduledReport update, bool checkDatabase) : base(update, checkDatabase)
        {
        }

        protected override string Table => "ScheduledReports";
        protected override EventLogDataTypes DataType => EventLogDataTypes.Definition;
        protected override int Id => mUpdate.Id;
        protected override bool IsDeleting => mUpdate.Delete;
        protected override void SetId(int id) => mUpdate.Id = id;
        protected override string Describe(WcfScheduledReport state) => state.LogInfo();

        /// <summary>
        /// A report (standard or stored), one destination, a known time zone and a repeat of at
        /// least one period.
        /// </summary>
        protected override IEnumerable<ValidationError> ValidateFields(LogInfo logInfo)
        {
            if (mUpdate.Delete)
            {
                yield break;
            }
            // Both standard and custom ids set, or neither, is one error. Only when exactly one is
            // set can the else branch look up the custom report.
            if ((mUpdate.ReportStandardId == null) == (mUpdate.ReportCustomId == null))
            {
                yield return Error(ValidationErrorTypes.Required, null, "Exactly one of standard and custom report is required");
            }
            else if (mCheckDatabase && mUpdate.ReportCustomId != null && new WcfReportGetter(logInfo.DbConnection).GetByPrimaryKey(mUpdate.ReportCustomId.Value) == null)
            {
                yield return Error(ValidationErrorTypes.StaleUpdate, mUpdate.ReportCustomId.ToString(), "The report does not exist");
            }
            // Same exactly-one rule as the report choice, applied here to the recipient.
            if ((mUpdate.DestEmployeeId == null) == (mUpdate.DestGroupId == null))
            {
                yield return Error(ValidationErrorTypes.Required, null, "Exactly one of employee and group is required");
            }
            // Example: RepeatEvery 0 is rejected and 1 passes; nothing here sets an upper bound.
            if (mUpdate.RepeatEvery < 1)
            {
                yield return Error(ValidationErrorTypes.OutOfRange, mUpdate.RepeatEvery.ToString(), "Repeat every must be at least 1");
            }
            if (!IsTimeZone(mUpdate.TimeZoneId))
            {
                yield return Error(ValidationErrorTypes.InvalidFormat, mUpdate.TimeZoneId, "Unknown time zone");
            }
        }

        /// <summary>
        /// True only for an id that TimeZoneInfo finds on this machine.
        /// </summary>
        private static bool IsTimeZone(string id)
        {
            try
            {
                // The null test short-circuits, so FindSystemTimeZoneById is never called with
                // null.
                return id != null && TimeZoneInfo.FindSystemTimeZoneById(id) != null;
            }
            catch (TimeZoneNotFoundException)
            {
                // An id unknown on this machine counts as not a time zone rather than failing
                // validation with an exception.
                return false;
            }
            catch (InvalidTimeZoneException)
            {
                // Zone data that exists but cannot be read is treated as unknown too. Any other
                // exception passes to the caller.
                return false;
            }
        }
    }

    public class ShiftUpdater : AbstractRowUpdater<WcfShift>
    {
        public ShiftUpdater(WcfShift update, bool checkDatabase) : base(update, checkDatabase)
        {
        }

        protected override string Table => "Shifts";
        protected override EventLogDataTypes DataType => EventLogDataTypes.Definition;
        protected override int Id => mUpdate.Id;
        protected override bool IsDeleting => mUpdate.Delete;
        protected override void SetId(int id) => mUpdate.Id = id;
        protected override string Describe(WcfShift state) => $"Shift {state.Id}: {state.Name}";

        protected override IEnumerable<ValidationError> ValidateFields(LogInfo logInfo)
        {
            // Deletes skip the name check, so a shift can be removed whatever its name.
            if (!mUpdate.Delete && string.IsNullOrWhiteSpace(mUpdate.Name))
            {
                yield return Error(ValidationErrorTypes.Required, null, "A shift needs a name");
            }
        }
    }

    public class LocalFileServerUpdater : AbstractRowUpdater<WcfLocalFileServer>
    {
        public LocalFileServerUpdater(WcfLocalFileServer update, bool checkDatabase) : base(update, checkDatabase)
        {
        }

        protected override string Table => "LocalFileServers";
        protected override EventLogDataTypes DataType => EventLogDataTypes.Parameter;
        protected override int Id => mUpdate.Id;
        protected override bool IsDeleting => mUpdate.Delete;
        protected override void SetId(int id) => mUpdate.Id = id;
        protected override string Describe(WcfLocalFileServer state) => $"Local file server {state.Id}: {state.ServerPath} ({state.Notes})";

        protected override IEnumerable<ValidationError> ValidateFields(LogInfo logInfo)
        {
            // As with shifts, only saved servers must have a non-blank path.
            if (!mUpdate.Delete && string.IsNullOrWhiteSpace(mUpdate.ServerPath))
            {
                yield return Error(ValidationErrorTypes.Required, null, "A file server needs its path");
            }
        }
    }

    /// <summary>
    /// Saves a customization (its name and settings); the update carries no delete.
    /// </summary>
    public class CustomizationUpdater : AbstractDbUpdater<WcfCustomizationUpdate>
    {
        public CustomizationUpdater(WcfCustomizationUpdate update, bool checkDatabase) : base(update, checkDatabase)
        {
        }

        protected override EventLogDataTypes DataType => EventLogDataTypes.Definition;
        /// <summary>
        /// A missing Customization gives id 0, which ReadStored and validation treat as a new
        /// object.
        /// </summary>
        protected override int Id => mUpdate.Customization?.ID ?? 0;

        protected override WcfCustomizationUpdate ReadStored(DbConnection dbConnection) =>
            Id == 0 ? null : new WcfCustomizationUpdateGetter(dbConnection).GetPendingUpdate(Id);

        protected override void Write(LogInfo logInfo)
        {
            if (Previous == null)
            {
                // The identity returned by the insert goes onto the nested Customization, so the
                // caller sees the new id.
                mUpdate.Customization.ID = DbRows.Insert(logInfo.DbConnection, "Customizations", mUpdate.Customization);
            }
            else
            {
                DbRows.Update(logInfo.DbConnection, "Customizations", mUpdate.Customization);
            }
        }

        protected override string Describe(WcfCustomizationUpdate state) =>
            $"Customization {state.Customization?.ID}: {state.Customization?.Name}, {state.Customization?.Data?.Length ?? 0} characters";

        protected override IEnumerable<ValidationError> ValidateUpdate(LogInfo logInfo)
        {
            // The else branch means the stale check runs only for a named customization, so a
            // nameless one reports just the missing name.
            if (string.IsNullOrWhiteSpace(mUpdate.Customization?.Name))
            {
                yield return new ValidationError(Id, ValidationErrorTypes.Required, FieldTypes.SerialNumber, null, "A customization needs a name");
            }
            else if (mCheckDatabase && Id != 0 && ReadStored(logInfo.DbConnection) == null)
            {
                yield return new ValidationError(Id, ValidationErrorTypes.StaleUpdate, FieldTypes.SerialNumber, Id.ToString(), $"Customization {Id} no longer exists");
            }
        }
    }
}
