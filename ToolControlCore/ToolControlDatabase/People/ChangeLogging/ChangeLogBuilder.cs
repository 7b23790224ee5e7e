using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.ChangeLogging
{
    /// <summary>
    /// Event-log entries for one stored object added, changed or deleted by an employee: the
    /// object's id is DataIDIs once added, DataIDWas once deleted, both when changed.
    /// </summary>
    public static class ChangeLogBuilder
    {
        public static WcfEventLog Added(LogInfo logInfo, EventLogDataTypes dataType, int id, string data) =>
            Build(logInfo.LogTime, logInfo.EmployeeId, LogActions.Added, dataType, null, id, data);

        public static WcfEventLog Changed(LogInfo logInfo, EventLogDataTypes dataType, int id, string data) =>
            Build(logInfo.LogTime, logInfo.EmployeeId, LogActions.Changed, dataType, id, id, data);

        public static WcfEventLog Deleted(LogInfo logInfo, EventLogDataTypes dataType, int id, string data) =>
            Build(logInfo.LogTime, logInfo.EmployeeId, LogActions.Deleted, dataType, id, null, data);

        /// <summary>
        /// A log for each item in now but not in was (added) and in was but not in now (removed).
        /// </summary>
        public static IEnumerable<WcfEventLog> Differences<T>(IEnumerable<T> was, IEnumerable<T> now, Func<T, bool, WcfEventLog> log)
        {
            var before = new HashSet<T>(was ?? Enumerable.Empty<T>());
            var after = new HashSet<T>(now ?? Enumerable.Empty<T>());
            return after.Where(i => !before.Contains(i)).Select(i => log(i, true))
                .Concat(before.Where(i => !after.Contains(i)).Select(i => log(i, false))).ToList();
        }

        /// <summary>
        /// An employee id below 1 (the service itself, StdId.NewId) is logged as no employee.
        /// </summary>
        public static WcfEventLog Build(DateTime eventTime, int? employeeId, LogActions action, EventLogDataTypes dataType, int? idWas, int? idIs, string data)
        {
            return new WcfEventLog
            {
                EventTime = eventTime,
                EmployeeId = employeeId > 0 ? employeeId : null,
                Action = action,
                DataType = dataType,
                DataIDWas = idWas,
                DataIDIs = idIs,
                Data = data,
            };
        }
    }
}
