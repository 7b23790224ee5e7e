/*
 * Synchronizes one device drawer. The base class drives a database updater built from the same
 * sync info, while PerformSpecialTasks also rewrites or removes the drawer data file for the
 * serial number before handing on to the base tasks. A DeviceDrawerSyncCallback carries the
 * update, and no pending update is ever queued.
 */
using System;
using System.Data.Common;
using Microsoft.Practices.Composite.Events;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.UpdateManagers;
using ToolControlService.CallbackUpdates;
using ToolControlService.FileManagement;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class DeviceDrawerSyncServiceUpdater : AbstractServiceUpdater
    {
        private readonly WcfDeviceDrawerSyncInfo mUpdate;
        private readonly string mSerialNumber;

        public DeviceDrawerSyncServiceUpdater( WcfDeviceDrawerSyncInfo update, string serialNumber ) : base( new DeviceDrawerSyncUpdater( update, true ) )
        {
            mUpdate = update;
            mSerialNumber = serialNumber;
        }

        protected override void PerformSpecialTasks( IEventAggregator eventAggregator, LogInfo info )
        {
            var dbConnection = info.DbConnection;
            // A blank or whitespace serial number skips all file work and leaves only the base
            // tasks.
            if( !string.IsNullOrWhiteSpace( mSerialNumber ) )
            {
                // Present drawer data is stored for the device; null drawer data is taken as
                // removal, so the entry for mUpdate.Drawer is deleted instead.
                if( mUpdate.DrawerData != null )
                {
                    new DrawerDataFileMgr( dbConnection ).UpdateForDevice( mUpdate.DrawerData, mSerialNumber );
                }
                else
                {
                    new DrawerDataFileMgr( dbConnection ).DeleteForDevice( mUpdate.Drawer, mSerialNumber );
                }
            }

            // Reached on every path after the file work, so the base special tasks run even when
            // the serial number is blank.
            base.PerformSpecialTasks( eventAggregator, info );
        }

        protected override ICallbackUpdate GetPrimaryCallback()
        {
            return new DeviceDrawerSyncCallback( mUpdate );
        }

        protected override WcfPendingUpdate GetPendingUpdate( DateTime updateTime )
        {
            return null;
        }
    }
}
