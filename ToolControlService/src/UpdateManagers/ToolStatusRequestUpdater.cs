/*
 * Applies a batch of tool status requests, each setting or clearing one status on one tool.
 * Validate drops clear requests whose status is not present, LogChanges builds and caches one
 * change-requested event per remaining request, and ManageUpdate rewrites the status rows. Updates
 * is the caller's own list, so the removals made by Validate are seen by the caller and by the
 * later steps.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Text;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlOperations.EventLog.DbChange;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class ToolStatusRequestUpdater : IDbUpdateManager
    {
        public List<WcfToolStatusUpdate> Updates { get; }
        public ToolStatusRequestUpdater(List<WcfToolStatusUpdate> updates)
        {
            Updates = updates;
        }

        public ConditionLocations ConditionLocation => ConditionLocations.kDbUpdate;

        /// <summary>
        /// Builds a new empty list on every read; the events produced here are kept in
        /// CachedEventLogs instead.
        /// </summary>
        public List<WcfEventLog> RecordedEvents => new List<WcfEventLog>();
        /// <summary>
        /// Stays null until LogChanges has run.
        /// </summary>
        public List<WcfEventLog> CachedEventLogs { get; private set; }

        public string GetPreviousInfo() => "(Empty)";

        public string GetUpdateInfo()
        {
            var info = new StringBuilder();
            Updates.ForEach(u => info.AppendLine(u.LogInfo()));
            return info.ToString();
        }

        public string GetUpdateType() => "ToolStatusRequestUpdater";

        public List<WcfEventLog> LogChanges(LogInfo logInfo)
        {
            var statusGetter = new WcfToolStatusGetter(logInfo.DbConnection);
            var toolGetter = new WcfToolGetter(logInfo.DbConnection);
            var locService = new LocationTreeDb(logInfo.DbConnection);
            var eventList = new List<WcfEventLog>();
            foreach (var up in Updates)
            {
                var status = statusGetter.GetByToolIdAndStatusId(up.ToolStatus.ToolID, up.ToolStatus.StatusID);
                // Clearing a status the tool does not have produces no event.
                if (status == null && up.Clearing)
                {
                    continue;
                }
                var tool = toolGetter.GetByPrimaryKey(up.ToolStatus.ToolID);
                // The event records the home location, its parent from the location tree and the
                // tool's device location.
                var toolParentId = locService.GetParentLocationLoggingForLocationId(tool.HomeLocationID);
                eventList.Add(ToolStatusLogBuilder.ChangeRequested(up.Clearing, up.EmployeeId, up.EmployeeId, up.ToolStatus.ToolID, tool.HomeLocationID, toolParentId, up.ToolStatus.StatusID, tool.DeviceLocationID, logInfo.LogTime));
            }
            CachedEventLogs = eventList;
            return eventList;
        }

        public void ManageUpdate(LogInfo logInfo)
        {
            var statusService = new ToolStatusDb(logInfo.DbConnection);
            foreach (var up in Updates)
            {
                // Deleting first makes a set request replace any matching row rather than add a
                // second one, and a clear request only deletes.
                statusService.Delete(up.ToolStatus);
                if (!up.Clearing)
                {
                    statusService.Add(up.ToolStatus);
                }
            }
        }

        public List<ValidationError> Validate(LogInfo logInfo)
        {
            var statusGetter = new WcfToolStatusGetter(logInfo.DbConnection);
            //remove any requests to clear a tool of a nonexistent status
            Updates.RemoveAll(u => u.Clearing && statusGetter.GetByToolIdAndStatusId(u.ToolStatus.ToolID, u.ToolStatus.StatusID) == null);
            return new List<ValidationError>();
        }
    }
}
