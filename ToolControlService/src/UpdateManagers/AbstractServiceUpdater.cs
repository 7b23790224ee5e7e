using Microsoft.Practices.Composite.Events;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Update;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ToolControlService.UpdateManagers
{
    /// <summary>
    /// Implements the majority of the IServiceUpdateManager functionality. Suitable for derived classes.
    /// </summary>
    public abstract class AbstractServiceUpdater : IServiceUpdateManager
    {
        protected IDbUpdateManager mUpdater;

        /// <summary>
        /// Creates the updater.
        /// </summary>
        protected AbstractServiceUpdater( IDbUpdateManager updater )
        {
            mUpdater = updater;
        }

        /// <summary>
        /// Defaults to true; derived classes whose updates should not always be logged override it.
        /// </summary>
        public virtual bool AlwaysWriteLogs
        {
            get { return true; }
        }

        public string GetUpdateType()
        {
            return mUpdater.GetUpdateType();
        }

        public string GetUpdateInfo()
        {
            return mUpdater.GetUpdateInfo();
        }

        public string GetPreviousInfo() 
        {
            return mUpdater.GetPreviousInfo();
        }

        /// <summary>
        /// Returns the primary callback to use for the update, or null if none.
        /// </summary>
        protected abstract ICallbackUpdate GetPrimaryCallback();

        /// <summary>
        /// Returns the pending update that can be added for active devices (or null if not supported).
        /// </summary>
        protected abstract WcfPendingUpdate GetPendingUpdate( DateTime updateTime );

        /// <summary>
        /// Gets multiple callbacks for this update.
        /// </summary>
        public List<ICallbackUpdate> Callbacks { get; } = new List<ICallbackUpdate>();

        /// <summary>
        /// True if this update will generate pending updates for Devices (default).
        /// </summary>
        public virtual bool GeneratesDevicePendingUpdates
        {
            // Defaults to true; this base class never reads it, so derived classes and callers
            // decide what it controls.
            get { return true; }
        }

        public virtual List<ValidationError> Validate( LogInfo logInfo )
        {
            return mUpdater.Validate( logInfo );
        }

        protected virtual void PerformSpecialTasks( IEventAggregator eventAggregator, LogInfo info ) 
        {}

        /// <summary>
        /// Manages the incoming update.
        /// </summary>
        public virtual void ManageUpdate( LogInfo logInfo, IEventAggregator eventAggregator = null )
        {
            // Runs the full pipeline with the updater given to the constructor.
            ManageUpdate( mUpdater, logInfo, eventAggregator );
        }

        /// <summary>
        /// Manages the incoming update using the given updater.
        /// </summary>
        protected void ManageUpdate( IDbUpdateManager updater, LogInfo logInfo, IEventAggregator eventAggregator = null )
        {
            // Perform the update on the database.
            //
            updater.ManageUpdate( logInfo );

            // Add a pending update for devices, need this time before logs we're adding.
            //
            var pendingUpdate = GetPendingUpdate( logInfo.LogTime );
            // A null pending update means devices are not told about this change.
            if( pendingUpdate != null )
            {
                var pendingDb = new PendingUpdateDb( logInfo.DbConnection );
                pendingDb.UpdateForActiveDevices( pendingUpdate );
            }

            // Log the changes.
            //
            var logs = updater.LogChanges( logInfo );

            // Write the logs to the database.
            //
            var logDb = new EventLogDb( logInfo.DbConnection, true );
            // Only the logs from LogChanges are written; RecordedEvents are added afterwards and
            // go out in the callback without being stored here.
            foreach( var log in logs )
                logDb.AddEventLog( log );

            // Add any other event logs the updaters have.
            //
            logs.AddRange( updater.RecordedEvents );

            // Add the primary callback
            //
            var callback = GetPrimaryCallback();
            // Callbacks build up across calls, because the list is never cleared.
            if( callback != null )
                Callbacks.Add( callback );

            // Add a callback about the logged events.
            //
            if( logs.Count > 0 )
                Callbacks.Add( new EventLogsUpdateCallback( logs.ToArray() ) );

            // Perform any special tasks the update requires.
            //
            PerformSpecialTasks( eventAggregator, logInfo );
        }
    }
}
