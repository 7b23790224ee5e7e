using System;
using System.Collections.Generic;
using ToolControlDatabase.ChangeLogging;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.Interfaces
{
    /// <summary>
    /// Writes one change to the database: Validate first, then ManageUpdate, then LogChanges for
    /// the event logs to store. RecordedEvents are further events that are reported but not
    /// stored.
    /// </summary>
    public interface IDbUpdateManager
    {
        List<ValidationError> Validate(LogInfo logInfo);
        void ManageUpdate(LogInfo logInfo);
        List<WcfEventLog> LogChanges(LogInfo logInfo);
        List<WcfEventLog> RecordedEvents { get; }
        string GetUpdateType();
        string GetUpdateInfo();
        string GetPreviousInfo();
    }

    /// <summary>
    /// Keeps the user-defined fields of each target table in memory.
    /// </summary>
    public interface IUserDefinedFieldCacheProvider : IDisposable
    {
        List<WcfUserDefinedField> GetUserDefinedFieldCache(UserDefinedFieldTargets target);
        void RefreshCache();
    }

    public interface IEmailSupport : IDisposable
    {
        void SendEmail(string subject, string body, string[] emailAddresses);

        /// <summary>
        /// Sends with a file: attached, or with inline the file's content as the body; the file
        /// is deleted afterwards when deleteAttachment is set.
        /// </summary>
        void SendEmail(string subject, string body, string[] emailAddresses, string attachmentFileName, bool deleteAttachment, bool inline);
    }

    /// <summary>
    /// Stores event logs and tells the clients about them.
    /// </summary>
    public interface IReportEventLog
    {
        void ReportEventLogs(List<WcfEventLog> eventLogs);
    }
}
