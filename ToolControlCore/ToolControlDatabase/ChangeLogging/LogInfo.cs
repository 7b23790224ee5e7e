using System;
using System.Data.Common;

namespace ToolControlDatabase.ChangeLogging
{
    /// <summary>
    /// Who made a change, when, and the open connection the change and its event logs are written
    /// through.
    /// </summary>
    public class LogInfo
    {
        public LogInfo(DbConnection connection, int employeeId, DateTime timestampUtc)
        {
            DbConnection = connection;
            EmployeeId = employeeId;
            LogTime = timestampUtc;
        }

        public DbConnection DbConnection { get; }

        public int EmployeeId { get; }

        public DateTime LogTime { get; }
    }
}
