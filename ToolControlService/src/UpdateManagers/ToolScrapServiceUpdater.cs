/*
 * Deactivates a batch of tools by ID, checking every tool before any write. ManageUpdate looks up
 * each tool and rejects the batch if one is missing, device-controlled, or a kit child whose
 * parent is not in the same batch. It then applies all changes in one ToolUpdater call, writes one
 * deactivation event log per changed tool, and fills Callbacks and ExecutedUpdates for the caller.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Common;
using Microsoft.Practices.Composite.Events;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlDatabase.UpdateManagers;
using ToolControlDatabase.Validators;
using ToolControlOperations.EventLog.DbChange;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    /// <summary>
    /// Deactivates the listed tools after checking each one; any check failure throws before any
    /// tool is written.
    /// </summary>
    public class ToolScrapServiceUpdater : IServiceUpdateManager
    {
        /// <summary>
        /// Gets one ToolUpdateCallback per tool as the loop reaches it, so if a later ID fails its
        /// check, earlier entries are already here. One EventLogsUpdateCallback is added last.
        /// </summary>
        public List<ICallbackUpdate> Callbacks { get; } = new List<ICallbackUpdate>();
        /// <summary>
        /// Filled only after the batch update succeeds; it stays empty if ManageUpdate throws.
        /// </summary>
        public List<WcfToolUpdate> ExecutedUpdates { get; private set; } = new List<WcfToolUpdate>();
        /// <summary>
        /// Also checked against each tool's parent ID, so a kit and its children can be scrapped
        /// together in one batch.
        /// </summary>
        private readonly List<int> mScrapIdList;
        private readonly IUserDefinedFieldCacheProvider mUdfCache;
        /// <summary>
        /// Never set past its initial empty value, so GetPreviousInfo returns an empty string.
        /// </summary>
        private readonly string mErrorMessage = string.Empty;

        public ToolScrapServiceUpdater(List<int> scrapIdList, IUserDefinedFieldCacheProvider udfCache)
        {
            mScrapIdList = scrapIdList;
            mUdfCache = udfCache;
        }

        public bool AlwaysWriteLogs => true;
        public virtual bool GeneratesDevicePendingUpdates => false;

        public void ManageUpdate(LogInfo logInfo,
            IEventAggregator eventAggregator = null)
        {
            // All three readers share the caller's connection, so they read within the same
            // database context as the later writes.
            var toolGetter = new WcfToolGetter(logInfo.DbConnection);
            var deviceGetter = new WcfDeviceGetter(logInfo.DbConnection);
            var locDb = new LocationTreeDb(logInfo.DbConnection);

            // Each entry pairs the deactivated copy with the tool as it was read.
            var updates = new List<ToolUpdater.UpdateAndPrevious>();
            var logEvents = new List<WcfEventLog>();

            foreach (var id in mScrapIdList)
            {
                var wcfTool = toolGetter.GetByPrimaryKey(id);
                // An ID with no tool row is reported as a stale update, and the whole batch is
                // rejected.
                if (wcfTool == null)
                {
                    throw new ToolControlValidationException(
                        ConditionLocations.WcfToolUpdateValidator_EmptyFields,
                        new List<ValidationError>
                        {
                            new ValidationError(id,
                                ValidationErrorTypes.StaleUpdate,
                                FieldTypes.ToolID, 
                                id.ToString())
                        });
                }
                
                // Tools that are already deactivated are skipped silently: no update, no callback,
                // no log.
                if (!wcfTool.Deactivated)
                {
                    var errors = new List<ValidationError>();
                    // A device found at the tool's device location means the tool is
                    // device-controlled. Because of the else-if, the parent check runs only when
                    // this check passes, so each tool gets at most one error.
                    if (deviceGetter.GetByInventoryLocationId(wcfTool.DeviceLocationID) != null)
                    {
                        errors.Add(new ValidationError(id,
                            ValidationErrorTypes.ToolControlled,
                            FieldTypes.ToolID, 
                            id.ToString(),
                            "tool controlled by device"));
                    }
                    else if (wcfTool.ParentToolID != null && !mScrapIdList.Contains(wcfTool.ParentToolID.Value))
                    {
                        // For example, tool 7 with parent 3 fails when the list is [7] but passes
                        // when the list is [7, 3].
                        errors.Add(new ValidationError(id,
                            ValidationErrorTypes.ToolControlled,
                            FieldTypes.ToolParentIdentifier,
                            wcfTool.ParentToolID.Value.ToString(),
                            "cannot deactivate child of active kit"));
                    }
                    // The throw happens at the first failing tool, so IDs later in the list are
                    // not checked.
                    if (errors.Count > 0)
                    {
                        throw new ToolControlValidationException(
                            ConditionLocations.WcfToolUpdateValidator_EmptyFields, errors);
                    }

                    // Built from the tool as read, with only Deactivated changed, so the other
                    // fields keep their stored values.
                    var scrapUpdate = new WcfToolUpdate
                    {
                        ToolID = id,
                        Tool = new WcfTool(wcfTool) {Deactivated = true}
                    };
                    updates.Add(new ToolUpdater.UpdateAndPrevious(scrapUpdate, wcfTool));
                    Callbacks.Add(new ToolUpdateCallback(scrapUpdate));

                    // The log is tied to the parent logging location of the tool's home location.
                    var logAdminId = locDb.
                        GetParentLocationLoggingForLocationId(scrapUpdate.Tool.HomeLocationID);
                    logEvents.Add(ToolLogBuilder.Deactivated(logInfo.LogTime, logInfo.EmployeeId,
                        scrapUpdate.Tool.ID, scrapUpdate.Tool.HomeLocationID, logAdminId));
                }
            }

            // A single batch call for all tools, made after every check has passed. An empty list
            // still reaches this call.
            new ToolUpdater(updates, mUdfCache, true).ManageUpdate(logInfo);
            // Set only after the batch call returns, so a throw leaves this list empty.
            ExecutedUpdates = updates.Select(u => u.Update).ToList();
            
            // The event logs are written only after the tool updates succeed. If the batch call
            // throws, no log is written.
            var eventLogDb = new EventLogDb(logInfo.DbConnection, true);
            foreach (var eventLog in logEvents)
            {
                eventLogDb.AddEventLog(eventLog);
            }
            // No callback is added when every ID was already deactivated.
            if (logEvents.Count > 0)
            {
                Callbacks.Add(new EventLogsUpdateCallback(logEvents.ToArray()));
            }
        }

        public string GetUpdateType()
        {
            return nameof(ToolScrapServiceUpdater);
        }

        public string GetUpdateInfo()
        {
            // Counts every requested ID, including tools that were already deactivated. For
            // example, IDs [4, 9] give "Deactivating 2 tools: 4,9".
            return
                $"Deactivating {mScrapIdList.Count} tools: {string.Join(",", mScrapIdList)}";
        }

        public string GetPreviousInfo()
        {
            return mErrorMessage;
        }

        public List<ValidationError> Validate(LogInfo logInfo)
        {
            // Returns no errors, because the checks happen inside ManageUpdate and are reported by
            // throwing.
            return new List<ValidationError>();
        }
    }
}
