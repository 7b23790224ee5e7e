/*
 * Contract for a handler that validates and applies a change described by LogInfo, gives text
 * about the update and its previous state, and exposes the resulting callback updates.
 */
using System.Collections.Generic;
using Microsoft.Practices.Composite.Events;
using ToolControlDatabase.ChangeLogging;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;

namespace ToolControlService.UpdateManagers
{
    public interface IServiceUpdateManager
    {
        /// <summary>
        /// The event aggregator is optional and defaults to null.
        /// </summary>
        void ManageUpdate(LogInfo logInfo, IEventAggregator eventAggregator = null);
        string GetUpdateType();
        string GetUpdateInfo();
        string GetPreviousInfo();
        List<ValidationError> Validate(LogInfo logInfo);

        List<ICallbackUpdate> Callbacks { get; }
        bool GeneratesDevicePendingUpdates { get; }
        bool AlwaysWriteLogs { get; }
    }
}
