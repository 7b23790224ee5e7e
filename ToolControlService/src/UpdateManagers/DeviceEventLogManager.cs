using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.Composite.Events;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Update;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    /// <summary>
    /// Special case service logging for log updates pushed up the chain from a device.  The log updates need
    /// to be maintained in-tact, so the serial number or ID can not change for the events.  Diagnostics also
    /// need to be logged.
    /// </summary>
    public class DeviceEventLogManager : IUpdateManager
    {
        /// <summary>
        /// Events are stored exactly as the device sent them, so serial number and ID stay
        /// unchanged.
        /// </summary>
        private readonly List<WcfEventLog> mUpdate;
        private readonly List<ICallbackUpdate> mCallbacks = new List<ICallbackUpdate>();

        public DeviceEventLogManager( List<WcfEventLog> update )
        {
            mUpdate = update;
        }

        public string GetUpdateInfo()
        {
            // A null list reports "(Empty)" here, but ManageUpdate would throw on the same null
            // list.
            if( mUpdate != null )
            {
                var info = new StringBuilder();
                info.AppendLine( $"{mUpdate.Count} events:" );
                mUpdate.ForEach( t => info.AppendLine( t.LogInfo() ) );
                return info.ToString();
            }

            return "(Empty)";
        }

        public string GetPreviousInfo()
        {
            return "Not Valid";
        }

        public ReadOnlyCollection<WcfEventLog> RecordedEvents
        {
            // Always returns a new empty list, never the events that were stored.
            get { return new List<WcfEventLog>().AsReadOnly(); }
        }

        public ReadOnlyCollection<ICallbackUpdate> Callbacks
        {
            get { return mCallbacks.AsReadOnly(); }
        }

        public void ManageUpdate( DbConnection dbConnection )
        {
            // Every event is written through one EventLogDb built for this connection.
            var logDb = new EventLogDb( dbConnection, true );

            foreach( var log in mUpdate )
            {
                logDb.AddEventLog( log );
            }

            // The callback gets a copy of the list, so later changes to mUpdate do not reach it;
            // it is added only after all events are stored.
            mCallbacks.Add( new EventLogsUpdateCallback( mUpdate.ToArray() ) );
        }
    }
}
