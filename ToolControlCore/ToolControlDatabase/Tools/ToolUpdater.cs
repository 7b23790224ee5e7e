/*
 * Applies a batch of tool updates to the database and then turns each one into change logs.
 * ManageUpdate works through the updates in order. For each, it first captures the earlier state
 * with ReadState into mPrevious, then writes the tool, the issue, statuses, maintenances and kit
 * contents. LogChanges has to run after ManageUpdate, because it pairs each update with the state
 * captured at the same index and converts the pair with Change into the form ToolChangeLogger
 * expects.
 */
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
    /// Applies tool updates: the tool row (a new one when the update has no tool id), its issue
    /// (when UpdateIssuedTool is set; a null issue returns the tool), and the whole sets of its
    /// statuses, maintenances and kit contents where the update carries them. The state before
    /// is read first, for GetPreviousInfo and for the change logs (made only with logChanges).
    /// </summary>
    public class ToolUpdater : IDbUpdateManager
    {
        /// <summary>
        /// An update with the tool as the caller already read it (null to read it here).
        /// </summary>
        public class UpdateAndPrevious
        {
            public UpdateAndPrevious(WcfToolUpdate update, WcfTool previous)
            {
                Update = update;
                Previous = previous;
            }

            public WcfToolUpdate Update { get; }
            public WcfTool Previous { get; }
        }

        /// <summary>
        /// The updates in the order they are applied; ManageUpdate may change their ToolID and the
        /// ids inside them.
        /// </summary>
        private readonly List<UpdateAndPrevious> mUpdates;
        private readonly IUserDefinedFieldCacheProvider mUdfCache;
        private readonly bool mCheckDatabase;
        private readonly bool mLogChanges;
        /// <summary>
        /// One earlier state per update, matching mUpdates index for index; cleared and refilled by
        /// each ManageUpdate run, and read by LogChanges and GetPreviousInfo.
        /// </summary>
        private readonly List<WcfToolUpdate> mPrevious = new List<WcfToolUpdate>();

        /// <summary>
        /// Single-update form: the chained constructor first sets mLogChanges to true, and this
        /// body then replaces it with logChanges.
        /// </summary>
        public ToolUpdater(WcfToolUpdate update, IUserDefinedFieldCacheProvider udfCache, bool checkDatabase, bool logChanges)
            : this(new List<UpdateAndPrevious> { new UpdateAndPrevious(update, null) }, udfCache, checkDatabase)
        {
            mLogChanges = logChanges;
        }

        /// <summary>
        /// Batch form, which always logs; each item may carry the tool as already read, so
        /// ReadState need not query it.
        /// </summary>
        public ToolUpdater(List<UpdateAndPrevious> updates, IUserDefinedFieldCacheProvider udfCache, bool checkDatabase)
        {
            mUpdates = updates;
            mUdfCache = udfCache;
            mCheckDatabase = checkDatabase;
            mLogChanges = true;
        }

        public List<WcfEventLog> RecordedEvents { get; } = new List<WcfEventLog>();

        public string GetUpdateType() => nameof(ToolUpdater);

        public string GetUpdateInfo() => string.Join("\n", mUpdates.Select(u => u.Update.LogInfo()));

        /// <summary>
        /// Shows (Empty) until ManageUpdate has run; a tool that did not exist is shown as new,
        /// with the id the update had.
        /// </summary>
        public string GetPreviousInfo() => mPrevious.Count == 0 ? "(Empty)" : string.Join("\n", mPrevious.Select(p => p.Tool == null ? $"Tool {p.ToolID} (new)" : p.LogInfo()));

        /// <summary>
        /// The rules of WcfToolUpdateValidator (without the device check, which needs the source
        /// location) and, checking the database, that the rows the updates refer to exist.
        /// </summary>
        public List<ValidationError> Validate(LogInfo logInfo)
        {
            var updates = mUpdates.Select(u => u.Update).ToList();
            // The fixed rules come first; the database checks below run only when mCheckDatabase
            // is set, and they add to the same list.
            var errors = WcfToolUpdateValidator.Validate(updates, logInfo.DbConnection, false, mUdfCache, -1);
            if (!mCheckDatabase)
            {
                return errors;
            }
            var connection = logInfo.DbConnection;
            foreach (var update in updates)
            {
                int id = update.ToolID;
                // A positive id must name an existing tool, otherwise the update is stale; an id
                // of zero or less means a new tool.
                if (id > 0 && !UpdateErrors.Any(connection, "SELECT COUNT(*) FROM Tools WHERE ID = @id", "@id", id))
                {
                    errors.Add(ToolUpdateErrors.Error(id, ValidationErrorTypes.StaleUpdate, id.ToString(), $"tool {id} not found", FieldTypes.ToolID));
                }
                // A new tool cannot be created from statuses or issues alone.
                if (id <= 0 && update.Tool == null)
                {
                    errors.Add(ToolUpdateErrors.Error(id, ValidationErrorTypes.Required, null, "a new tool needs its tool data", FieldTypes.ToolID));
                }
                if (update.Tool != null)
                {
                    // The master tool must exist; the parent kit tool is checked only when one is
                    // set, and an empty id list is passed otherwise.
                    errors.AddRange(UpdateErrors.Missing(connection, id, "MasterTools", new[] { update.Tool.MasterToolID }, "master tool"));
                    errors.AddRange(UpdateErrors.Missing(connection, id, "Tools", update.Tool.ParentToolID == null ? new int[0] : new[] { update.Tool.ParentToolID.Value }, "kit tool"));
                }
                // Every status type, master maintenance and kit child named by the update must
                // exist, whether or not the tool is new.
                errors.AddRange(UpdateErrors.Missing(connection, id, "StatusTypes", (update.ToolStatuses ?? new WcfToolStatus[0]).Select(s => s.StatusID), "status type"));
                errors.AddRange(UpdateErrors.Missing(connection, id, "MasterMaintenance",
                    (update.ToolMaintenances ?? new WcfToolMaintenance[0]).Select(m => m.MasterMaintenanceId), "master maintenance"));
                errors.AddRange(UpdateErrors.Missing(connection, id, "Tools", (update.KitTools ?? new WcfToolsParentChild[0]).Select(k => k.ChildId), "kit content tool"));
            }
            return errors;
        }

        public void ManageUpdate(LogInfo logInfo)
        {
            var connection = logInfo.DbConnection;
            var toolsDb = new ToolsDb(connection, true);
            var issuedToolDb = new IssuedToolDb(connection);
            var statusDb = new ToolStatusDb(connection);
            // Cleared so that a repeated run does not pair logs with states from an earlier run.
            mPrevious.Clear();
            foreach (var item in mUpdates)
            {
                var update = item.Update;
                // The earlier state is read before any write for this update, so the logs compare
                // against it.
                var previous = ReadState(connection, update.ToolID, item.Previous);
                mPrevious.Add(previous);
                if (update.Tool != null)
                {
                    // When no earlier tool was found, even under a positive id, a row is inserted
                    // and update.ToolID becomes the new id, which every step below uses.
                    if (previous.Tool == null)
                    {
                        update.ToolID = toolsDb.Add(update.Tool);
                    }
                    else
                    {
                        // The update's id takes precedence over any id inside the tool data.
                        update.Tool.ID = update.ToolID;
                        toolsDb.Update(update.Tool);
                    }
                }
                int id = update.ToolID;
                if (update.UpdateIssuedTool)
                {
                    // A null issue with UpdateIssuedTool set deletes the issue row, which returns
                    // the tool.
                    if (update.IssuedTool == null)
                    {
                        issuedToolDb.Delete(id);
                    }
                    else
                    {
                        update.IssuedTool.ToolId = id;
                        // An issue without a positive logging tool id is logged under the tool
                        // itself; otherwise the given logging tool id is kept.
                        update.IssuedTool.LoggingToolId = update.IssuedTool.LoggingToolId > 0 ? update.IssuedTool.LoggingToolId : id;
                        issuedToolDb.Set(update.IssuedTool);
                    }
                }
                if (update.ToolStatuses != null)
                {
                    // Statuses are replaced as a whole: the tool's rows are deleted and the
                    // update's set is added, so an empty array clears them while a null array
                    // leaves them untouched.
                    DbRows.Delete(connection, "ToolStatus", "ToolID", id);
                    foreach (var status in update.ToolStatuses)
                    {
                        status.ToolID = id;
                        statusDb.Add(status);
                    }
                }
                if (update.ToolMaintenances != null)
                {
                    DbRows.Delete(connection, "ToolMaintenance", "ToolID", id);
                    foreach (var maintenance in update.ToolMaintenances)
                    {
                        maintenance.ToolId = id;
                        // The cycle, use and issue counters are bound as long values.
                        DbRows.Execute(connection, "INSERT INTO ToolMaintenance (ToolID, MasterMaintenanceID, DueDate, DateLastMaintenance, Cycles, Uses, Issues) "
                            + "VALUES (@tool, @maintenance, @due, @last, @cycles, @uses, @issues)", "@tool", id, "@maintenance", maintenance.MasterMaintenanceId,
                            "@due", maintenance.DueDate, "@last", maintenance.DateLastMaintenance, "@cycles", (long)maintenance.Cycles, "@uses", (long)maintenance.Uses,
                            "@issues", (long)maintenance.Issues);
                    }
                }
                if (update.KitTools != null)
                {
                    // SetChildren replaces this kit's content and moves each child out of any kit
                    // it was in before.
                    new ToolsParentChildDb(connection).SetChildren(id, update.KitTools);
                }
            }
        }

        /// <summary>
        /// Logs of what each update changed against the state read before it.
        /// </summary>
        public List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            var logs = new List<WcfEventLog>();
            // Only the single-update constructor can turn logging off.
            if (!mLogChanges)
            {
                return logs;
            }
            // One cached parent getter serves every update in the batch.
            var parentGetter = new LocationTreeDb(logInfo.DbConnection).GetParentLocationLoggingForLocationId_CachedGetter();
            for (int i = 0; i < mPrevious.Count; i++)
            {
                // No EventLogInfo is passed, so the LogInfo's employee is used and status logs
                // take the tool's device location.
                logs.AddRange(ToolChangeLogger.LogChanges(Change(mUpdates[i].Update, mPrevious[i], logInfo.EmployeeId), mPrevious[i], parentGetter, logInfo, null));
            }
            return logs;
        }

        private static WcfToolUpdate ReadState(DbConnection connection, int toolId, WcfTool knownTool)
        {
            // A tool handed in by the caller is used without a query; otherwise only a positive id
            // is looked up.
            var tool = knownTool ?? (toolId > 0 ? new WcfToolGetter(connection).GetByPrimaryKey(toolId) : null);
            if (tool == null)
            {
                // An unknown tool gives a state holding just the id, which ManageUpdate treats as
                // a new tool and GetPreviousInfo shows as new.
                return new WcfToolUpdate { ToolID = toolId };
            }
            // A known tool's issue, statuses, maintenances and kit contents are read from the
            // database, even when the caller supplied the tool.
            return new WcfToolUpdate
            {
                ToolID = toolId,
                Tool = new WcfTool(tool),
                UpdateIssuedTool = true,
                IssuedTool = new IssuedToolDb(connection).GetById(toolId),
                ToolStatuses = new WcfToolStatusGetter(connection).FilterByToolId(toolId).ToArray(),
                ToolMaintenances = new WcfToolMaintenanceGetter(connection).FilterByToolId(toolId).ToArray(),
                KitTools = new WcfToolsParentChildGetter(connection).FilterByParentId(toolId).ToArray(),
            };
        }

        /// <summary>
        /// The update as a change of the previous state: issued and returned quantities, statuses
        /// set and cleared, maintenances that differ, kit tools added and removed.
        /// </summary>
        private static WcfToolChangeUpdate Change(WcfToolUpdate update, WcfToolUpdate previous, int employeeId)
        {
            var change = new WcfToolChangeUpdate(update.ToolID, update.Tool);
            if (update.UpdateIssuedTool)
            {
                // Quantities are compared as totals, with a missing issue counting as 0: going
                // from 5 to 3 gives issued 0 and returned 2, and clearing an issue of 4 gives
                // returned 4.
                decimal before = previous.IssuedTool?.Quantity ?? 0;
                decimal after = update.IssuedTool?.Quantity ?? 0;
                change.IssuedToolChange = new WcfIssuedToolUpdate(update.IssuedTool, employeeId, after > before ? after - before : 0, before > after ? before - after : 0);
            }
            if (update.ToolStatuses != null)
            {
                var was = (previous.ToolStatuses ?? new WcfToolStatus[0]).ToList();
                // Statuses that are new in the update are set, and those found only in the earlier
                // state are cleared, matched by status id alone; a status present in both yields
                // no change.
                change.ToolStatusChanges = update.ToolStatuses.Where(s => was.All(w => w.StatusID != s.StatusID))
                    .Select(s => new WcfToolStatusUpdate(s, employeeId, StatusLogReasons.None, false))
                    .Concat(was.Where(w => update.ToolStatuses.All(s => s.StatusID != w.StatusID)).Select(w => new WcfToolStatusUpdate(w, employeeId, StatusLogReasons.None, true)))
                    .ToArray();
            }
            if (update.ToolMaintenances != null)
            {
                var was = previous.ToolMaintenances ?? new WcfToolMaintenance[0];
                // Only new or altered maintenance entries are kept, compared on every field; an
                // entry dropped from the update produces none.
                change.ToolMaintenanceChanges = update.ToolMaintenances.Where(m => !was.Any(w => w.MasterMaintenanceId == m.MasterMaintenanceId && w.DueDate == m.DueDate
                    && w.DateLastMaintenance == m.DateLastMaintenance && w.Cycles == m.Cycles && w.Uses == m.Uses && w.Issues == m.Issues)).ToArray();
            }
            if (update.KitTools != null)
            {
                var was = previous.KitTools ?? new WcfToolsParentChild[0];
                // Kit children are matched by child id: those found only in the update were added,
                // and those found only before were removed.
                change.KitToolsAdded = update.KitTools.Where(k => was.All(w => w.ChildId != k.ChildId)).ToArray();
                change.KitToolsRemoved = was.Where(w => update.KitTools.All(k => k.ChildId != w.ChildId)).ToArray();
            }
            return change;
        }
    }
}
