/*
 * Matches each part number reported by a device against the service's default tools and creates
 * any that are missing. For every entry it looks up a default tool by part number and issue
 * behavior; if none exists it runs a master tool updater and then a default tool updater,
 * collecting their callbacks. Each entry ends up in SyncInfo with the device's tool, the service's
 * default tool and a master tool update fetched over the database connection, and all entries are
 * logged together at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Microsoft.Practices.Composite.Events;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlDatabase.UpdateManagers;
using ToolControlDatabase.Validators;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class DevicePartNumberSyncServiceUpdater : IServiceUpdateManager
    {
        private readonly List<WcfNewToolMasterInfo> mDevicePartInfo;
        private readonly IUserDefinedFieldCacheProvider mUdfCache;

        /// <summary>
        /// Only set in ManageUpdate, which replaces it on each call, so it is null before the first
        /// call.
        /// </summary>
        public List<WcfDevicePartNumberSyncInfo> SyncInfo { get; private set; }
        /// <summary>
        /// Created once and never cleared, so callbacks from repeated ManageUpdate calls add up.
        /// </summary>
        public List<ICallbackUpdate> Callbacks { get; } = new List<ICallbackUpdate>();

        public DevicePartNumberSyncServiceUpdater( List<WcfNewToolMasterInfo> devicePartInfo, IUserDefinedFieldCacheProvider udfCache )
        {
            mDevicePartInfo = devicePartInfo;
            mUdfCache = udfCache;
        }

        public bool AlwaysWriteLogs { get { return true; } }

        public bool GeneratesDevicePendingUpdates { get { return true; } }

        public void ManageUpdate( LogInfo logInfo, IEventAggregator eventAggregator = null )
        {
            SyncInfo = new List<WcfDevicePartNumberSyncInfo>();

            var defaultToolGetter = new WcfDefaultToolGetter( logInfo.DbConnection );
            var masterToolGetter = new WcfMasterToolGetter( logInfo.DbConnection, mUdfCache );
            // Ids of all master tool user-defined fields, read once per call and passed with every
            // new master tool update.
            int[] udfIds = mUdfCache.GetUserDefinedFieldCache( UserDefinedFieldTargets.MasterTool ).Select( u => u.ID ).ToArray();

            foreach( var deviceDefaultTool in mDevicePartInfo )
            {
                WcfMasterTool serviceMasterTool;
                WcfDefaultTool serviceDefaultTool;
                // A match needs both the part number and the issue behavior; the same part number
                // with another issue behavior is treated as new.
                var existingDefaultTool = defaultToolGetter.GetByPartNumberAndIssueBehavior( deviceDefaultTool.PartNumber, deviceDefaultTool.IssueBehavior );

                if( existingDefaultTool == null )
                {
                    //this is definitely a new default tool
                    serviceMasterTool = new WcfMasterTool {
                                                               Id = -1,
                                                               Deactivated = false,
                                                               Description = deviceDefaultTool.Description,
                                                               PartNumber = deviceDefaultTool.PartNumber,
                                                               IssueBehavior = deviceDefaultTool.IssueBehavior,
                                                               IssueUnit = deviceDefaultTool.UnitsId,
                                                           };

                    // The master tool is saved first because the default tool below is built from
                    // serviceMasterTool.Id.
                    var masterUpdater = new MasterToolServiceUpdater( new List<WcfMasterToolUpdate> { new WcfMasterToolUpdate( serviceMasterTool, udfIds ) }, mUdfCache) ;
                    masterUpdater.ManageUpdate( logInfo, eventAggregator );
                    Callbacks.AddRange( masterUpdater.Callbacks );

                    // Reads serviceMasterTool.Id only after the master updater has run, so it
                    // takes whatever Id that object holds at this point.
                    serviceDefaultTool = new WcfDefaultTool( -1, deviceDefaultTool.PartNumber, deviceDefaultTool.Description, serviceMasterTool.Id,
                                                             serviceMasterTool.IssueBehavior );

                    var toolUpdater = new DefaultToolServiceUpdater( new List<WcfDefaultTool> { serviceDefaultTool } );
                    toolUpdater.ManageUpdate( logInfo, eventAggregator );
                    Callbacks.AddRange( toolUpdater.Callbacks );
                }
                else
                {
                    serviceDefaultTool = existingDefaultTool;
                    // For an existing default tool nothing is created; its master tool is loaded
                    // through MasterIdDefault.
                    serviceMasterTool = masterToolGetter.GetByPrimaryKey( existingDefaultTool.MasterIdDefault );
                }

                // The master tool update is fetched by the master tool's Id on both paths, not
                // built from the values the device sent.
                SyncInfo.Add( new WcfDevicePartNumberSyncInfo {
                                                                  DeviceDefaultTool = deviceDefaultTool,
                                                                  ServiceDefaultTool = serviceDefaultTool,
                                                                  MasterToolUpdate = MasterToolUpdater.GetMasterToolUpdate( serviceMasterTool.Id, logInfo.DbConnection, mUdfCache ),
                                                              } );
            }

            var logs = new StringBuilder();
            foreach( var info in SyncInfo )
            {
                logs.AppendLine( info.LogInfo() );
            }

            // One log write covers all entries, after the loop has finished.
            Common.Log.Write( logs );
        }

        public string GetUpdateType()
        {
            return "DevicePartNumberSyncServiceUpdater";
        }

        public string GetUpdateInfo()
        {
            return String.Empty;
        }

        public string GetPreviousInfo()
        {
            return String.Empty;
        }

        public List<ValidationError> Validate( LogInfo logInfo )
        {
            var errors = new List<ValidationError>();

            foreach( var defaultTool in mDevicePartInfo )
            {
                // Each reported tool is checked on its own and all errors are gathered; an empty
                // part list gives no errors.
                errors.AddRange( WcfDefaultToolValidator.Validate( defaultTool, logInfo.DbConnection, true ) );
            }

            return errors;
        }
    }
}
