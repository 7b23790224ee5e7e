/*
 * Stores a client's batch of events. Validate rejects a null batch and events without a time,
 * ManageUpdate inserts each event through EventLogDb and collects it in RecordedEvents, and
 * LogChanges adds nothing because the events are themselves the log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Update;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.UpdateManagers
{
    /// <summary>
    /// Stores events sent by a client. They are the change themselves: once written they are
    /// recorded events (sent to admins), not further logs.
    /// </summary>
    public class EventLogUpdater : IDbUpdateManager
    {
        private readonly List<WcfEventLog> mUpdate;

        public EventLogUpdater(List<WcfEventLog> update)
        {
            mUpdate = update;
        }

        public List<WcfEventLog> RecordedEvents { get; } = new List<WcfEventLog>();

        public List<ValidationError> Validate(LogInfo logInfo)
        {
            if (mUpdate == null)
            {
                // ManageUpdate does not check for a null list, so Validate has to run before it.
                return new List<ValidationError> { new ValidationError(-1, ValidationErrorTypes.Required, FieldTypes.SerialNumber, null, "No events") };
            }
            // Every null event and every event whose EventTime is the default gets an error; a
            // null event reports ID -1.
            return mUpdate.Where(e => e == null || e.EventTime == default(DateTime))
                          .Select(e => new ValidationError((int)(e?.ID ?? -1), ValidationErrorTypes.Required, FieldTypes.SerialNumber, null, "Event without a time"))
                          .ToList();
        }

        public void ManageUpdate(LogInfo logInfo)
        {
            var logDb = new EventLogDb(logInfo.DbConnection, true);
            foreach (var log in mUpdate)
            {
                logDb.AddEventLog(log);
                // An event is added only after its insert, which set its ID, so if an insert
                // throws the list holds only the events stored before it.
                RecordedEvents.Add(log);
            }
        }

        public List<WcfEventLog> LogChanges(LogInfo logInfo) => new List<WcfEventLog>();

        public string GetUpdateType() => nameof(EventLogUpdater);

        public string GetUpdateInfo() =>
            mUpdate == null ? "(Empty)" : $"{mUpdate.Count} events:{Environment.NewLine}" + string.Join(Environment.NewLine, mUpdate.Select(e => e?.LogInfo()));

        public string GetPreviousInfo() => "(Empty)";
    }
}
