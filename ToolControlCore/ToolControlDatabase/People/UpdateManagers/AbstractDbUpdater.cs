using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlDatabase.ChangeLogging;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.UpdateManagers
{
    /// <summary>
    /// The common flow of an update to one stored object (with the rows that belong to it): the
    /// stored state is read before the change and kept as the previous info, the change is
    /// written through the caller's connection (and transaction), and LogChanges compares the two
    /// states into an added, changed or deleted event log. Derived classes read and write their
    /// rows, say how a state reads as text, and may add further event logs.
    /// </summary>
    public abstract class AbstractDbUpdater<T> : IDbUpdateManager where T : class
    {
        protected readonly T mUpdate;

        /// <summary>
        /// Validation also checks the update against the stored rows (names in use, rows it
        /// refers to), not only the update in itself.
        /// </summary>
        protected readonly bool mCheckDatabase;

        private bool mRead;

        protected AbstractDbUpdater(T update, bool checkDatabase)
        {
            mUpdate = update;
            mCheckDatabase = checkDatabase;
        }

        /// <summary>
        /// The stored state read before the change; null for an object that did not exist.
        /// </summary>
        protected T Previous { get; private set; }

        /// <summary>
        /// What the event logs of this update refer to.
        /// </summary>
        protected abstract EventLogDataTypes DataType { get; }

        /// <summary>
        /// The id of the updated object; once ManageUpdate has run, also that of a new one.
        /// </summary>
        protected abstract int Id { get; }

        /// <summary>
        /// The update removes the object (rather than adding or changing it).
        /// </summary>
        protected virtual bool IsDeleting => false;

        public List<WcfEventLog> RecordedEvents { get; } = new List<WcfEventLog>();

        /// <summary>
        /// The stored state of the object the update is for, or null when it is not stored.
        /// </summary>
        protected abstract T ReadStored(DbConnection dbConnection);

        /// <summary>
        /// Writes the change; a new object's id is set in the update so that callers, callbacks
        /// and pending updates name it.
        /// </summary>
        protected abstract void Write(LogInfo logInfo);

        /// <summary>
        /// A state as text for the service log and the event log's data.
        /// </summary>
        protected abstract string Describe(T state);

        /// <summary>
        /// The errors of an update that is there (the base refuses a missing one).
        /// </summary>
        protected virtual IEnumerable<ValidationError> ValidateUpdate(LogInfo logInfo) => Enumerable.Empty<ValidationError>();

        /// <summary>
        /// Event logs beyond the one for the object itself (memberships, badges, ...), made after
        /// the change was written.
        /// </summary>
        protected virtual IEnumerable<WcfEventLog> FurtherChangeLogs(LogInfo logInfo) => Enumerable.Empty<WcfEventLog>();

        public List<ValidationError> Validate(LogInfo logInfo)
        {
            var errors = new List<ValidationError>();
            if (mUpdate == null)
            {
                errors.Add(new ValidationError(-1, ValidationErrorTypes.Required, FieldTypes.SerialNumber, null, GetUpdateType() + ": no update"));
                return errors;
            }
            errors.AddRange(ValidateUpdate(logInfo));
            return errors;
        }

        public void ManageUpdate(LogInfo logInfo)
        {
            Previous = ReadStored(logInfo.DbConnection);
            mRead = true;
            Write(logInfo);
        }

        public virtual List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            var logs = new List<WcfEventLog>();
            if (Previous == null)
            {
                if (!IsDeleting)
                {
                    logs.Add(ChangeLogBuilder.Added(logInfo, DataType, Id, GetUpdateInfo()));
                }
            }
            else if (IsDeleting)
            {
                logs.Add(ChangeLogBuilder.Deleted(logInfo, DataType, Id, GetPreviousInfo()));
            }
            else
            {
                var info = GetUpdateInfo();
                var previous = GetPreviousInfo();
                if (info != previous)
                {
                    logs.Add(ChangeLogBuilder.Changed(logInfo, DataType, Id, previous + " => " + info));
                }
            }
            logs.AddRange(FurtherChangeLogs(logInfo));
            return logs;
        }

        public virtual string GetUpdateType() => GetType().Name;

        public string GetUpdateInfo() => mUpdate == null ? "(Empty)" : Describe(mUpdate);

        /// <summary>
        /// "(Empty)" until ManageUpdate has read the stored state, or when nothing was stored.
        /// </summary>
        public string GetPreviousInfo() => mRead && Previous != null ? Describe(Previous) : "(Empty)";
    }
}
