/*
 * Records tools and personal tools as they move through a drop-off process, manages the tracking
 * bags that hold them and the personal tools themselves, and builds the event logs of each step.
 * ToolsInProcessUpdater checks its entries in Validate, then ManageUpdate finds or makes the bag,
 * inserts, updates or deletes each ToolsInProcess row, adds a history row and adjusts the tool's
 * issue; LogChanges hands the entries to a supplied function, and the ToolsInProcessChangeLogger
 * methods have that function's signature. ManageUpdate assumes each entry names exactly one tool
 * or personal tool, which Validate checks. TrackingBagUpdater and PersonalToolUpdater fill in the
 * AbstractDbUpdater steps (ReadStored, ValidateUpdate, Write) and compare against Previous.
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
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.UpdateManagers
{
    /// <summary>
    /// Records a step of tools and personal tools through drop-off: new entries are added (the
    /// drop-off), existing ones changed, or with isDeleting removed (the end of the process). With
    /// a bag tag the entries go into that bag, which is made if it does not exist. For each tool
    /// the issue follows: in transit while in process, to the employee and location given (or with
    /// clearIssuedLocationId no location). Each step with a process status is kept in the history.
    /// </summary>
    public class ToolsInProcessUpdater : IDbUpdateManager
    {
        private readonly string mBagTag;
        /// <summary>
        /// Builds the event logs from the entries; when it is null, LogChanges returns an empty
        /// list.
        /// </summary>
        private readonly Func<List<WcfToolInProcess>, LogInfo, List<WcfEventLog>> mLogGetter;

        public ToolsInProcessUpdater(List<WcfToolInProcess> updates, string bagTag, Func<List<WcfToolInProcess>, LogInfo, List<WcfEventLog>> logGetter,
            int? updateIssuedToEmployeeId, int? updateIssuedLocationId, bool clearIssuedLocationId, bool isDeleting)
        {
            Updates = updates;
            mBagTag = bagTag;
            mLogGetter = logGetter;
            UpdateIssuedToEmployeeId = updateIssuedToEmployeeId;
            UpdateIssuedLocationId = updateIssuedLocationId;
            ClearIssuedLocationId = clearIssuedLocationId;
            IsDeleting = isDeleting;
        }

        public List<WcfToolInProcess> Updates { get; }
        public int? UpdateIssuedToEmployeeId { get; }
        public int? UpdateIssuedLocationId { get; }
        public bool ClearIssuedLocationId { get; }
        public bool IsDeleting { get; }

        /// <summary>
        /// The issues of the tools as ManageUpdate left them.
        /// </summary>
        public List<WcfIssuedTool> UpdatedIssuedTools { get; } = new List<WcfIssuedTool>();

        public List<WcfEventLog> RecordedEvents { get; } = new List<WcfEventLog>();

        public string GetUpdateType() => nameof(ToolsInProcessUpdater);

        /// <summary>
        /// For example, two new entries give "Recording 2 tools in process [tool 5,personal tool 3]
        /// bag=..." and so on; "Ending" replaces "Recording" when deleting.
        /// </summary>
        public string GetUpdateInfo() =>
            $"{(IsDeleting ? "Ending" : "Recording")} {Updates.Count} tools in process [{string.Join(",", Updates.Select(Describe))}] bag={mBagTag} "
            + $"issuedTo={UpdateIssuedToEmployeeId} issuedAt={UpdateIssuedLocationId} clearLocation={ClearIssuedLocationId}";

        public string GetPreviousInfo() => "(Empty)";

        /// <summary>
        /// A tag is available for a new bag when it names no tool, master tool or location and no
        /// bag that holds anything in process.
        /// </summary>
        public static List<ValidationError> ValidateBagTag(DbConnection dbConnection, string tag)
        {
            var errors = new List<ValidationError>();
            // A blank or whitespace tag returns at once with a single Required error, before any
            // database lookup.
            if (string.IsNullOrWhiteSpace(tag))
            {
                errors.Add(ToolUpdateErrors.Error(-1, ValidationErrorTypes.Required, tag, "a bag needs a tag"));
                return errors;
            }
            if (new TagDb(dbConnection).GetByTag(tag) != null)
            {
                errors.Add(ToolUpdateErrors.Error(-1, ValidationErrorTypes.IdCardConflict, tag, "the tag belongs to a tool or location"));
            }
            // An existing bag that holds no process entries passes, so an emptied bag's tag can be
            // used again.
            var bag = new WcfTrackingBagGetter(dbConnection).GetByTag(tag);
            if (bag != null && UpdateErrors.Any(dbConnection, "SELECT COUNT(*) FROM ToolsInProcess WHERE TrackingID = @bag", "@bag", bag.Id))
            {
                errors.Add(ToolUpdateErrors.Error(bag.Id, ValidationErrorTypes.Conflict, tag, "the bag is in use"));
            }
            return errors;
        }

        public List<ValidationError> Validate(LogInfo logInfo)
        {
            var connection = logInfo.DbConnection;
            var errors = new List<ValidationError>();
            var getter = new WcfToolInProcessGetter(connection);
            foreach (var update in Updates)
            {
                // True when both ids are null or both are set; the continue skips the checks
                // below, which call .Value on one of them.
                if ((update.ToolID == null) == (update.PersonalToolID == null))
                {
                    errors.Add(ToolUpdateErrors.Error(update.Id, ValidationErrorTypes.NotApplicable, Describe(update), "an entry is for one tool or one personal tool", FieldTypes.ToolID));
                    continue;
                }
                // An entry with a positive Id refers to a stored row, and only that row's
                // existence is checked; the tool itself is not checked again.
                if (update.Id > 0)
                {
                    if (getter.GetByPrimaryKey(update.Id) == null)
                    {
                        errors.Add(ToolUpdateErrors.Error(update.Id, ValidationErrorTypes.StaleUpdate, update.Id.ToString(), "the tool is no longer in process", FieldTypes.ToolID));
                    }
                    continue;
                }
                var existing = update.ToolID != null ? getter.GetByToolId(update.ToolID.Value) : getter.GetByPersonalToolId(update.PersonalToolID.Value);
                // When deleting, a stored entry for the tool is expected rather than a conflict,
                // since ManageUpdate looks up its Id.
                if (!IsDeleting && existing != null)
                {
                    errors.Add(ToolUpdateErrors.Error(existing.Id, ValidationErrorTypes.Conflict, Describe(update), "the tool is in process already", FieldTypes.ToolID));
                }
                errors.AddRange(update.ToolID != null
                    ? UpdateErrors.Missing(connection, update.Id, "Tools", new[] { update.ToolID.Value }, "tool")
                    : UpdateErrors.Missing(connection, update.Id, "PersonalTools", new[] { update.PersonalToolID.Value }, "personal tool"));
            }
            // Only the tool and location tags are checked here; unlike ValidateBagTag, a bag
            // already holding entries is accepted, and these entries join it.
            if (mBagTag != null && !IsDeleting && new TagDb(connection).GetByTag(mBagTag) != null)
            {
                errors.Add(ToolUpdateErrors.Error(-1, ValidationErrorTypes.IdCardConflict, mBagTag, "the tag belongs to a tool or location"));
            }
            return errors;
        }

        public void ManageUpdate(LogInfo logInfo)
        {
            var connection = logInfo.DbConnection;
            // The conditional binds looser than ??, so with a tag the id is that of the stored bag
            // with it, or of a new bag inserted here; without a tag it is null.
            int? bagId = mBagTag == null ? (int?)null : new WcfTrackingBagGetter(connection).GetByTag(mBagTag)?.Id
                ?? DbRows.Insert(connection, "TrackingBags", new WcfTrackingBag { Tag = mBagTag }, "Id");
            var getter = new WcfToolInProcessGetter(connection);
            var issuedToolDb = new IssuedToolDb(connection);
            // Cleared so that running ManageUpdate again does not keep the issues of an earlier
            // run.
            UpdatedIssuedTools.Clear();
            foreach (var update in Updates)
            {
                if (bagId != null)
                {
                    // Without a bag tag each entry keeps the TrackingID it came with.
                    update.TrackingID = bagId;
                }
                if (update.Id <= 0)
                {
                    // Entries sent without an id take the id of the stored entry for the same
                    // tool, or -1, which makes the branches below insert a new row.
                    update.Id = (update.ToolID != null ? getter.GetByToolId(update.ToolID.Value) : getter.GetByPersonalToolId(update.PersonalToolID.Value))?.Id ?? -1;
                }
                if (IsDeleting)
                {
                    DbRows.Delete(connection, "ToolsInProcess", "ID", update.Id);
                }
                else if (update.Id <= 0)
                {
                    update.Id = DbRows.Insert(connection, "ToolsInProcess", update, "Id");
                }
                else
                {
                    DbRows.Update(connection, "ToolsInProcess", update, "Id");
                }
                // Runs after every branch, deletion included, and reads the status from the tool's
                // stored statuses rather than from the entry.
                AddHistory(connection, update, logInfo);
                if (update.ToolID != null)
                {
                    // Only tools have an issue looked up, by tool id; personal tools skip this
                    // step.
                    var issued = issuedToolDb.GetById(update.ToolID.Value);
                    if (issued != null)
                    {
                        issued.EmployeeId = UpdateIssuedToEmployeeId ?? issued.EmployeeId;
                        // Clearing wins over a given location; otherwise a null
                        // UpdateIssuedLocationId keeps the stored one, e.g. stored 7 with none
                        // given stays 7, with 9 given becomes 9.
                        issued.LocationId = ClearIssuedLocationId ? null : UpdateIssuedLocationId ?? issued.LocationId;
                        // In transit while the process is recorded, and no longer once it is
                        // ended.
                        issued.InTransit = !IsDeleting;
                        issuedToolDb.Set(issued);
                        UpdatedIssuedTools.Add(issued);
                    }
                }
            }
        }

        public List<WcfEventLog> LogChanges(LogInfo logInfo) => mLogGetter?.Invoke(Updates, logInfo) ?? new List<WcfEventLog>();

        /// <summary>
        /// A history row with the process status the tool (or personal tool) has now, if any.
        /// </summary>
        private static void AddHistory(DbConnection connection, WcfToolInProcess update, LogInfo logInfo)
        {
            var statuses = update.ToolID != null
                ? DbRows.Values<ToolStatuses>(connection, "SELECT StatusID FROM ToolStatus WHERE ToolID = @id", "@id", update.ToolID.Value)
                : DbRows.Values<ToolStatuses>(connection, "SELECT StatusID FROM PersonalToolStatus WHERE PersonalToolID = @id", "@id", update.PersonalToolID.Value);
            // The Cast to a nullable lets FirstOrDefault return null when no process status
            // exists, instead of the enum's default value.
            var status = statuses.Where(s => s.IsToolProcessStatus()).Cast<ToolStatuses?>().FirstOrDefault();
            // A tool with no process status gets no history row.
            if (status != null)
            {
                DbRows.Insert(connection, "ToolProcessHistory", new WcfToolProcessHistory
                {
                    ToolID = update.ToolID,
                    PersonalToolID = update.PersonalToolID,
                    Status = status.Value,
                    EmployeeId = update.RespEmpId > 0 ? update.RespEmpId : logInfo.EmployeeId,
                    LocationId = update.LocationId,
                    Time = logInfo.LogTime,
                }, "Id");
            }
        }

        /// <summary>
        /// Shared by the validation messages, GetUpdateInfo and the change log text.
        /// </summary>
        internal static string Describe(WcfToolInProcess update) => update.ToolID != null ? $"tool {update.ToolID}" : $"personal tool {update.PersonalToolID}";
    }

    /// <summary>
    /// Makes a tracking bag (or finds the one with the tag) or, deleting, removes it and takes it
    /// off the tools in process it held.
    /// </summary>
    public class TrackingBagUpdater : AbstractDbUpdater<WcfTrackingBag>
    {
        private readonly bool mIsDeleting;

        /// <summary>
        /// Id starts at -1 and is set by Write.
        /// </summary>
        public TrackingBagUpdater(string bagTag, bool isDeleting) : base(new WcfTrackingBag { Id = -1, Tag = bagTag }, true)
        {
            mIsDeleting = isDeleting;
        }

        /// <summary>
        /// The bag's id once ManageUpdate has run; -1 when there was no bag to delete.
        /// </summary>
        public int TrackingBagId => mUpdate.Id;

        protected override EventLogDataTypes DataType => EventLogDataTypes.Data;
        protected override int Id => mUpdate.Id;
        protected override bool IsDeleting => mIsDeleting;

        /// <summary>
        /// Looks the bag up by tag, because the Id stays -1 until Write runs.
        /// </summary>
        protected override WcfTrackingBag ReadStored(DbConnection dbConnection) => new WcfTrackingBagGetter(dbConnection).GetByTag(mUpdate.Tag);

        protected override string Describe(WcfTrackingBag state) => $"Tracking bag {state.Id} '{state.Tag}'";

        protected override IEnumerable<ValidationError> ValidateUpdate(LogInfo logInfo)
        {
            if (string.IsNullOrWhiteSpace(mUpdate.Tag))
            {
                return new[] { ToolUpdateErrors.Error(-1, ValidationErrorTypes.Required, mUpdate.Tag, "a bag needs a tag") };
            }
            // Deleting needs only a tag, and a tag of a stored bag is reused as it is, so only a
            // new tag goes through ValidateBagTag, which would otherwise report the stored bag as
            // in use.
            if (mIsDeleting || ReadStored(logInfo.DbConnection) != null)
            {
                return Enumerable.Empty<ValidationError>();
            }
            return ToolsInProcessUpdater.ValidateBagTag(logInfo.DbConnection, mUpdate.Tag);
        }

        protected override void Write(LogInfo logInfo)
        {
            var connection = logInfo.DbConnection;
            // Write treats Previous as the stored bag with this tag; with none, the id stays -1,
            // which TrackingBagId reports after a delete that found nothing.
            mUpdate.Id = Previous?.Id ?? -1;
            if (mIsDeleting)
            {
                if (Previous != null)
                {
                    // Entries are detached before the bag row is deleted, so no ToolsInProcess row
                    // keeps the id of a removed bag.
                    DbRows.Execute(connection, "UPDATE ToolsInProcess SET TrackingID = NULL WHERE TrackingID = @bag", "@bag", Previous.Id);
                    DbRows.Delete(connection, "TrackingBags", "ID", Previous.Id);
                }
            }
            else if (Previous == null)
            {
                // Only a new tag inserts a row; a stored bag with the tag is left unchanged.
                mUpdate.Id = DbRows.Insert(connection, "TrackingBags", mUpdate, "Id");
            }
        }
    }

    /// <summary>
    /// Saves a personal tool with its statuses (a null list leaves them) or deletes it.
    /// </summary>
    public class PersonalToolUpdater : AbstractDbUpdater<WcfPersonalTool>
    {
        private readonly bool mIsDeleting;

        public PersonalToolUpdater(WcfPersonalTool update, bool isDeleting) : base(update, true)
        {
            mIsDeleting = isDeleting;
        }

        protected override EventLogDataTypes DataType => EventLogDataTypes.Tool;
        protected override int Id => mUpdate.Id;
        protected override bool IsDeleting => mIsDeleting;

        /// <summary>
        /// A non-positive id marks a new personal tool, and no lookup is made.
        /// </summary>
        protected override WcfPersonalTool ReadStored(DbConnection dbConnection) => mUpdate.Id > 0 ? new WcfPersonalToolGetter(dbConnection).GetByPrimaryKey(mUpdate.Id) : null;

        protected override string Describe(WcfPersonalTool state) =>
            $"Personal tool {state.Id} of employee {state.OwnerId} '{state.Description}' statuses=[{string.Join(",", state.Statuses ?? new ToolStatuses[0])}]";

        protected override IEnumerable<ValidationError> ValidateUpdate(LogInfo logInfo)
        {
            // Deletion is not validated.
            if (mIsDeleting)
            {
                return Enumerable.Empty<ValidationError>();
            }
            // The owner must be a stored employee, for new and changed tools alike.
            var errors = UpdateErrors.Missing(logInfo.DbConnection, mUpdate.Id, "Employees", new[] { mUpdate.OwnerId }, "owner").ToList();
            if (mUpdate.Id > 0 && ReadStored(logInfo.DbConnection) == null)
            {
                errors.Add(ToolUpdateErrors.Error(mUpdate.Id, ValidationErrorTypes.StaleUpdate, mUpdate.Id.ToString(), $"personal tool {mUpdate.Id} not found", FieldTypes.ToolID));
            }
            return errors;
        }

        protected override void Write(LogInfo logInfo)
        {
            var connection = logInfo.DbConnection;
            if (mIsDeleting)
            {
                // Status rows and process entries go first, then the tool row, so nothing is left
                // pointing at a deleted personal tool.
                DbRows.Delete(connection, "PersonalToolStatus", "PersonalToolID", mUpdate.Id);
                DbRows.Delete(connection, "ToolsInProcess", "PersonalToolID", mUpdate.Id);
                DbRows.Delete(connection, "PersonalTools", "ID", mUpdate.Id);
                return;
            }
            if (Previous == null)
            {
                mUpdate.Id = DbRows.Insert(connection, "PersonalTools", mUpdate, "Id");
            }
            else
            {
                DbRows.Update(connection, "PersonalTools", mUpdate, "Id");
            }
            // A null list leaves the stored statuses as they are; an empty list removes them all.
            if (mUpdate.Statuses != null)
            {
                DbRows.Delete(connection, "PersonalToolStatus", "PersonalToolID", mUpdate.Id);
                // Distinct writes each status once, e.g. [A, A, B] gives two rows.
                foreach (var status in mUpdate.Statuses.Distinct())
                {
                    DbRows.Execute(connection, "INSERT INTO PersonalToolStatus (PersonalToolID, StatusID) VALUES (@tool, @status)", "@tool", mUpdate.Id, "@status", status);
                }
            }
        }
    }
}

namespace ToolControlDatabase.ChangeLogging
{
    using ToolControlDatabase.Update;
    using ToolControlDatabase.UpdateManagers;

    /// <summary>
    /// Event logs of the drop-off steps, one per tool or personal tool, for ToolsInProcessUpdater:
    /// the entry's location as source, its destination, and the employee now responsible.
    /// </summary>
    public static class ToolsInProcessChangeLogger
    {
        /// <summary>
        /// The bag id is appended only when set, e.g. "personal tool 3: Dropped off in compartment
        /// 4, bag 12".
        /// </summary>
        public static List<WcfEventLog> LogChanges_DroppedOff(List<WcfToolInProcess> updates, LogInfo logInfo) =>
            Logs(updates, logInfo, u => $"Dropped off in compartment {u.Compartment}" + (u.TrackingID == null ? "" : $", bag {u.TrackingID}"));

        public static List<WcfEventLog> LogChanges_PickedUp(List<WcfToolInProcess> updates, LogInfo logInfo) => Logs(updates, logInfo, u => "Picked up");

        public static List<WcfEventLog> LogChanges_Confirmed(List<WcfToolInProcess> updates, LogInfo logInfo) => Logs(updates, logInfo, u => "Confirmed in bag");

        public static List<WcfEventLog> LogChanges_NotConfirmed(List<WcfToolInProcess> updates, LogInfo logInfo) => Logs(updates, logInfo, u => "Not found in bag");

        public static List<WcfEventLog> LogChanges_Delivering(List<WcfToolInProcess> updates, LogInfo logInfo) =>
            Logs(updates, logInfo, u => $"Delivering to employee {u.DestEmpId} at location {u.DestLocationId}");

        public static List<WcfEventLog> LogChanges_WaitingToBeReceived(List<WcfToolInProcess> updates, LogInfo logInfo) =>
            Logs(updates, logInfo, u => $"Waiting to be received in compartment {u.Compartment}");

        public static List<WcfEventLog> LogChanges_Received(List<WcfToolInProcess> updates, LogInfo logInfo) => Logs(updates, logInfo, u => "Received");

        public static List<WcfEventLog> LogChanges_Completed(List<WcfToolInProcess> updates, LogInfo logInfo) => Logs(updates, logInfo, u => "Process completed");

        private static List<WcfEventLog> Logs(List<WcfToolInProcess> updates, LogInfo logInfo, Func<WcfToolInProcess, string> step)
        {
            // One cached parent getter serves all entries of the call.
            var parentGetter = new LocationTreeDb(logInfo.DbConnection).GetParentLocationLoggingForLocationId_CachedGetter();
            return updates.Select(u =>
            {
                // Assumes one of the two ids is set, as Validate requires; a tool id takes
                // precedence.
                int id = u.ToolID ?? u.PersonalToolID.Value;
                var log = ChangeLogBuilder.Build(logInfo.LogTime, logInfo.EmployeeId, LogActions.Changed, EventLogDataTypes.Tool, id, id,
                    $"{ToolsInProcessUpdater.Describe(u)}: {step(u)}");
                // Set only for tools; personal tool logs carry their id in the log's id fields
                // alone.
                log.ToolId = u.ToolID;
                // Non-positive ids count as absent, so the responsible employee, source location
                // and its parent become null; the destination is copied as it is.
                log.AffectedEmployeeId = u.RespEmpId > 0 ? u.RespEmpId : (int?)null;
                log.LocationSourceID = u.LocationId > 0 ? u.LocationId : (int?)null;
                log.ParentSourceID = u.LocationId > 0 ? parentGetter(u.LocationId) : (int?)null;
                log.LocationDestID = u.DestLocationId;
                return log;
            }).ToList();
        }
    }
}
