/*
 * Records a device going online or offline through a database updater, then reports the state of
 * the device's tool. The LogInfo is kept from ManageUpdate so the callback can read the device and
 * its tool statuses over the same connection.
 */
using System;
using System.Data.Common;
using Microsoft.Practices.Composite.Events;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Getters;
using ToolControlDatabase.UpdateManagers;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class DeviceOnlineServiceUpdater : AbstractServiceUpdater
    {
        private readonly string mDeviceSerialNumber;
        private LogInfo mLogInfo;

        public DeviceOnlineServiceUpdater( string deviceSerialNumber, bool isOnline ) : base( new DeviceOnlineUpdater( deviceSerialNumber, isOnline, true ) )
        {
            mDeviceSerialNumber = deviceSerialNumber;
        }

        protected override ICallbackUpdate GetPrimaryCallback()
        {
            // Before ManageUpdate has stored the LogInfo there is no connection, so no callback is
            // produced.
            if( mLogInfo == null ) { return null; }

            var deviceGetter = new WcfDeviceGetter( mLogInfo.DbConnection );
            var device = deviceGetter.GetByPrimaryKey( mDeviceSerialNumber );
            // Expects the device to exist and to carry a tool id; the callback then lists every
            // status recorded for that tool.
            var toolId = device.ToolId.Value;
            var getter = new WcfToolStatusGetter( mLogInfo.DbConnection );
            return new ToolUpdateCallback( new WcfToolUpdate { ToolID = toolId, ToolStatuses = getter.FilterByToolId( toolId ).ToArray() } );
        }

        protected override WcfPendingUpdate GetPendingUpdate( DateTime updateTime )
        {
            return null;
        }

        public override void ManageUpdate( LogInfo logInfo, IEventAggregator eventAggregator = null )
        {
            // Stored before the base call so that anything the base run asks of GetPrimaryCallback
            // finds the connection.
            mLogInfo = logInfo;
            base.ManageUpdate( logInfo, eventAggregator );
        }
    }
}
