/*
 * Saves batches of default tools and master tools, each batch being a list of per-object updaters
 * that run in the order given. The list base passes each validate, write and log call to every
 * item and joins their errors, events and descriptions. Each item builds on AbstractDbUpdater: it
 * reads the stored state through ReadStored, renders a state as one line of text for the change
 * log, and validates the update. It checks against the database only when checkDatabase is set,
 * and writes rows through DbRows or MasterToolDb. A master tool item writes only the parts its
 * update carries, and it stamps the device location onto its event logs when event log info is
 * given.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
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
    /// An update of several objects at once: each is validated, written and logged by its own
    /// updater, in the order given.
    /// </summary>
    public abstract class AbstractDbUpdaterList : IDbUpdateManager
    {
        /// <summary>
        /// The ToList runs the subclasses' lazy Select once, so every later call reaches the same
        /// item instances. Enumerating that Select again would build fresh items and lose whatever
        /// an earlier call stored in them.
        /// </summary>
        private readonly List<IDbUpdateManager> mUpdaters;

        protected AbstractDbUpdaterList(IEnumerable<IDbUpdateManager> updaters)
        {
            mUpdaters = updaters.ToList();
        }

        /// <summary>
        /// The events of all items are joined in item order, in a new list on each call.
        /// </summary>
        public List<WcfEventLog> RecordedEvents => mUpdaters.SelectMany(u => u.RecordedEvents).ToList();

        /// <summary>
        /// Every item is validated even after an earlier one has returned errors, so the caller
        /// gets all errors of the batch at once.
        /// </summary>
        public List<ValidationError> Validate(LogInfo logInfo) => mUpdaters.SelectMany(u => u.Validate(logInfo)).ToList();

        /// <summary>
        /// Items write in list order. An exception from one item leaves the items after it
        /// unwritten.
        /// </summary>
        public void ManageUpdate(LogInfo logInfo) => mUpdaters.ForEach(u => u.ManageUpdate(logInfo));

        public List<WcfEventLog> LogChanges(LogInfo logInfo) => mUpdaters.SelectMany(u => u.LogChanges(logInfo)).ToList();

        /// <summary>
        /// This is the runtime type name, for example "MasterToolUpdater", not the abstract base.
        /// </summary>
        public string GetUpdateType() => GetType().Name;

        /// <summary>
        /// Each item contributes one text, joined by "\n". An empty list gives an empty string.
        /// </summary>
        public string GetUpdateInfo() => string.Join("\n", mUpdaters.Select(u => u.GetUpdateInfo()));

        public string GetPreviousInfo() => string.Join("\n", mUpdaters.Select(u => u.GetPreviousInfo()));
    }

    /// <summary>
    /// Saves default tools: the master tool a part number and issue behaviour stand for.
    /// </summary>
    public class DefaultToolUpdater : AbstractDbUpdaterList
    {
        /// <summary>
        /// Every default tool becomes its own item, and all of them share the one checkDatabase
        /// flag.
        /// </summary>
        public DefaultToolUpdater(List<WcfDefaultTool> updates, bool checkDatabase) : base(updates.Select(u => new Item(u, checkDatabase)))
        {
        }

        private class Item : AbstractDbUpdater<WcfDefaultTool>
        {
            public Item(WcfDefaultTool update, bool checkDatabase) : base(update, checkDatabase)
            {
            }

            protected override EventLogDataTypes DataType => EventLogDataTypes.MasterTool;
            /// <summary>
            /// An id of zero or less marks a default tool that is not stored yet.
            /// </summary>
            protected override int Id => mUpdate.Id;

            /// <summary>
            /// A new default tool has no stored row, so nothing is read and null is returned.
            /// </summary>
            protected override WcfDefaultTool ReadStored(DbConnection dbConnection) => mUpdate.Id > 0 ? new WcfDefaultToolGetter(dbConnection).GetByPrimaryKey(mUpdate.Id) : null;

            protected override string Describe(WcfDefaultTool state) =>
                $"Default tool {state.Id} '{state.PartNumber}' '{state.Description}' {state.IssueBehavior} master={state.MasterIdDefault}";

            protected override IEnumerable<ValidationError> ValidateUpdate(LogInfo logInfo)
            {
                var errors = new List<ValidationError>();
                // A part number is required even when the database is not checked.
                if (string.IsNullOrWhiteSpace(mUpdate.PartNumber))
                {
                    errors.Add(ToolUpdateErrors.Error(mUpdate.Id, ValidationErrorTypes.Required, null, "a default tool needs a part number"));
                }
                if (mCheckDatabase)
                {
                    // The referenced default master tool must exist in MasterTools.
                    errors.AddRange(UpdateErrors.Missing(logInfo.DbConnection, mUpdate.Id, "MasterTools", new[] { mUpdate.MasterIdDefault }, "master tool"));
                    // The pair of part number and issue behavior must be unique among default
                    // tools. ID <> @id leaves out the row being saved, so re-saving an existing
                    // tool unchanged is not a conflict.
                    if (UpdateErrors.Any(logInfo.DbConnection, "SELECT COUNT(*) FROM DefaultTools WHERE PartNumber = @part AND IssueBehavior = @behavior AND ID <> @id",
                            "@part", mUpdate.PartNumber, "@behavior", mUpdate.IssueBehavior, "@id", mUpdate.Id))
                    {
                        errors.Add(ToolUpdateErrors.Error(mUpdate.Id, ValidationErrorTypes.Conflict, mUpdate.PartNumber, "a default tool of this part number and issue behavior exists"));
                    }
                }
                return errors;
            }

            protected override void Write(LogInfo logInfo)
            {
                // With no previous stored state the row is inserted. The generated key is written
                // back into mUpdate.Id, so later steps and logs see the real id.
                if (Previous == null)
                {
                    mUpdate.Id = DbRows.Insert(logInfo.DbConnection, "DefaultTools", mUpdate, "Id");
                }
                else
                {
                    // An existing row is overwritten in place, keyed by its Id.
                    DbRows.Update(logInfo.DbConnection, "DefaultTools", mUpdate, "Id");
                }
            }
        }
    }

    /// <summary>
    /// Saves master tools: the master tool itself, its kit template and its user-defined field
    /// values, each only when the update carries it. With eventLogInfo the event logs name the
    /// device the change came from.
    /// </summary>
    public class MasterToolUpdater : AbstractDbUpdaterList
    {
        /// <summary>
        /// Every update becomes an item, and all items share the event log info, the field cache
        /// and the checkDatabase flag.
        /// </summary>
        public MasterToolUpdater(List<WcfMasterToolUpdate> updates, EventLogInfo eventLogInfo, IUserDefinedFieldCacheProvider udfCache, bool checkDatabase)
            : base(updates.Select(u => new Item(u, eventLogInfo, udfCache, checkDatabase)))
        {
        }

        /// <summary>
        /// The stored master tool with its kit template and field values, or null.
        /// </summary>
        public static WcfMasterToolUpdate GetMasterToolUpdate(int masterToolId, DbConnection dbConnection, IUserDefinedFieldCacheProvider udfCache)
        {
            // When no master tool has this key, null is returned and the kit and field values are
            // not read.
            var masterTool = new WcfMasterToolGetter(dbConnection, udfCache).GetByPrimaryKey(masterToolId);
            // The kit template holds the parent-child rows whose parent is this master tool.
            return masterTool == null ? null : new WcfMasterToolUpdate(masterToolId)
            {
                MasterTool = masterTool,
                KitTemplate = new WcfMasterToolParentChildGetter(dbConnection).FilterByParentId(masterToolId).ToArray(),
                UserDefinedFieldValues = new MasterToolDb(dbConnection, true, udfCache).GetUserDefinedFieldValues(masterToolId),
            };
        }

        private class Item : AbstractDbUpdater<WcfMasterToolUpdate>
        {
            private readonly EventLogInfo mEventLogInfo;
            private readonly IUserDefinedFieldCacheProvider mUdfCache;

            public Item(WcfMasterToolUpdate update, EventLogInfo eventLogInfo, IUserDefinedFieldCacheProvider udfCache, bool checkDatabase) : base(update, checkDatabase)
            {
                mEventLogInfo = eventLogInfo;
                mUdfCache = udfCache;
            }

            protected override EventLogDataTypes DataType => EventLogDataTypes.MasterTool;
            /// <summary>
            /// A MasterToolId of zero or less marks a new master tool.
            /// </summary>
            protected override int Id => mUpdate.MasterToolId;

            /// <summary>
            /// Only the parts the update carries, so that the change log compares like with like.
            /// </summary>
            protected override WcfMasterToolUpdate ReadStored(DbConnection dbConnection)
            {
                var stored = mUpdate.MasterToolId > 0 ? GetMasterToolUpdate(mUpdate.MasterToolId, dbConnection, mUdfCache) : null;
                if (stored != null)
                {
                    // A part the update leaves null is nulled in the stored copy, and stored field
                    // values are cut down to the keys the update names. For example, an update
                    // carrying fields {3:"x"} against stored {3:"a",5:"b"} keeps only {3:"a"}, so
                    // field 5 never shows as changed.
                    stored.MasterTool = mUpdate.MasterTool == null ? null : stored.MasterTool;
                    stored.KitTemplate = mUpdate.KitTemplate == null ? null : stored.KitTemplate;
                    stored.UserDefinedFieldValues = mUpdate.UserDefinedFieldValues == null ? null
                        : stored.UserDefinedFieldValues.Where(v => mUpdate.UserDefinedFieldValues.ContainsKey(v.Key)).ToDictionary(v => v.Key, v => v.Value);
                }
                return stored;
            }

            protected override string Describe(WcfMasterToolUpdate state)
            {
                // Parts that are null are left out of the text. The kit is sorted by ChildId and
                // the fields by key, so equal content always gives equal text; a kit entry reads
                // like "12@4:1/2", that is, ChildId@LocationGenericsId:MinQuantity/ReloadQuantity.
                var text = $"Master tool {state.MasterToolId}";
                var tool = state.MasterTool;
                if (tool != null)
                {
                    text += $" '{tool.PartNumber}' '{tool.Description}' {tool.IssueBehavior} unit={tool.IssueUnit} issueVerify={tool.IssueVerify} "
                            + $"returnVerify={tool.ReturnVerify} tolerance={tool.DefaultTolerance} tag={tool.Tag} deactivated={tool.Deactivated}";
                }
                if (state.KitTemplate != null)
                {
                    text += " kit=[" + string.Join(",", state.KitTemplate.OrderBy(k => k.ChildId).Select(k => $"{k.ChildId}@{k.LocationGenericsId}:{k.MinQuantity}/{k.ReloadQuantity}")) + "]";
                }
                if (state.UserDefinedFieldValues != null)
                {
                    text += " fields=[" + string.Join(",", state.UserDefinedFieldValues.OrderBy(v => v.Key).Select(v => $"{v.Key}={v.Value}")) + "]";
                }
                return text;
            }

            protected override IEnumerable<ValidationError> ValidateUpdate(LogInfo logInfo)
            {
                var errors = new List<ValidationError>();
                int id = mUpdate.MasterToolId;
                var tool = mUpdate.MasterTool;
                // A new master tool cannot be created from a kit or field values alone.
                if (id <= 0 && tool == null)
                {
                    errors.Add(ToolUpdateErrors.Error(id, ValidationErrorTypes.Required, null, "a new master tool needs its master tool data"));
                }
                if (tool != null && string.IsNullOrWhiteSpace(tool.PartNumber))
                {
                    errors.Add(ToolUpdateErrors.Error(id, ValidationErrorTypes.Required, null, "a master tool needs a part number"));
                }
                // A missing kit is checked as an empty one.
                var kit = mUpdate.KitTemplate ?? new WcfMasterToolParentChild[0];
                // Only an existing id can name itself in its own kit, since a new master tool has
                // no id yet.
                if (kit.Any(k => k.ChildId == id && id > 0))
                {
                    errors.Add(ToolUpdateErrors.Error(id, ValidationErrorTypes.NotApplicable, id.ToString(), "a master tool cannot be part of its own kit", FieldTypes.ToolParentIdentifier));
                }
                // Without a cache no field counts as numeric, so no value is format-checked.
                var numericFields = (mUdfCache?.GetUserDefinedFieldCache(UserDefinedFieldTargets.MasterTool) ?? new List<WcfUserDefinedField>())
                    .Where(f => f.DataType == UserDefinedFieldDataTypes.Numeric).Select(f => f.ID);
                // Empty values are not format-checked.
                foreach (var value in (mUpdate.UserDefinedFieldValues ?? new Dictionary<int, string>()).Where(v => numericFields.Contains(v.Key) && !string.IsNullOrEmpty(v.Value)))
                {
                    // Parsing uses the invariant culture without exponents, so "12.5" passes and
                    // "1e3" fails.
                    if (!decimal.TryParse(value.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out _))
                    {
                        errors.Add(ToolUpdateErrors.Error(id, ValidationErrorTypes.InvalidFormat, value.Value, $"user-defined field {value.Key} must be a number"));
                    }
                }
                // Without the database check, only the checks above apply.
                if (!mCheckDatabase)
                {
                    return errors;
                }
                var connection = logInfo.DbConnection;
                if (tool != null)
                {
                    errors.AddRange(UpdateErrors.Missing(connection, id, "Units", new[] { tool.IssueUnit }, "unit"));
                    // Only verifications that are set must exist. A null IssueVerify or
                    // ReturnVerify is skipped.
                    errors.AddRange(UpdateErrors.Missing(connection, id, "Verifications", new[] { tool.IssueVerify, tool.ReturnVerify }.Where(v => v != null).Select(v => v.Value), "verification"));
                }
                // An existing id whose row has gone marks the update as stale.
                if (id > 0 && ReadStored(connection) == null)
                {
                    errors.Add(ToolUpdateErrors.Error(id, ValidationErrorTypes.StaleUpdate, id.ToString(), $"master tool {id} not found"));
                }
                // Every kit child must exist as a master tool.
                errors.AddRange(UpdateErrors.Missing(connection, id, "MasterTools", kit.Select(k => k.ChildId), "kit master tool"));
                return errors;
            }

            /// <summary>
            /// The master tool is written first, so that a new id is known before the kit and field
            /// rows refer to it.
            /// </summary>
            protected override void Write(LogInfo logInfo)
            {
                var connection = logInfo.DbConnection;
                var masterToolDb = new MasterToolDb(connection, true, mUdfCache);
                var tool = mUpdate.MasterTool;
                if (tool != null)
                {
                    if (mUpdate.MasterToolId > 0)
                    {
                        // The id in the update wins over whatever id the tool data carries.
                        tool.Id = mUpdate.MasterToolId;
                        masterToolDb.Update(tool);
                    }
                    else
                    {
                        // Add returns the new key, which the kit and field writes below use.
                        mUpdate.MasterToolId = masterToolDb.Add(tool);
                    }
                }
                if (mUpdate.KitTemplate != null)
                {
                    // The kit is replaced as a whole: all old rows are deleted, then each given
                    // row is inserted. An empty array clears the kit, while a null kit leaves it
                    // as it is.
                    DbRows.Delete(connection, "MasterToolsParentChild", "ParentID", mUpdate.MasterToolId);
                    foreach (var child in mUpdate.KitTemplate)
                    {
                        // Each child row is tied to this master tool's id, which may have just
                        // been generated.
                        child.ParentId = mUpdate.MasterToolId;
                        DbRows.InsertAll(connection, "MasterToolsParentChild", child);
                    }
                }
                if (mUpdate.UserDefinedFieldValues != null)
                {
                    masterToolDb.SetUserDefinedFieldValues(mUpdate.MasterToolId, mUpdate.UserDefinedFieldValues);
                }
            }

            /// <summary>
            /// The base logs are kept, and only their source location is overwritten with the
            /// device's location.
            /// </summary>
            public override List<WcfEventLog> LogChanges(LogInfo logInfo)
            {
                var logs = base.LogChanges(logInfo);
                if (mEventLogInfo != null)
                {
                    logs.ForEach(l => l.LocationSourceID = mEventLogInfo.DeviceLocationId);
                }
                return logs;
            }
        }
    }
}
