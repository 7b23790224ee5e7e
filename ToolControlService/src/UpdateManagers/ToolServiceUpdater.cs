/*
 * Applies a caller-supplied list of tool updates in order through ToolUpdater and queues a
 * ToolUpdateCallback for each update that completes. Validate passes the list to
 * WcfToolUpdateValidator along with the source location id, which is used nowhere else. The first
 * failure ends the loop and rethrows. Callbacks queued for earlier updates remain in the list, and
 * GetPreviousInfo returns the failing updater's info plus that update's log text.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.UpdateManagers;
using ToolControlDatabase.Validators;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.UpdateManagers
{
    public class ToolServiceUpdater : IServiceUpdateManager
    {
        public List<ICallbackUpdate> Callbacks { get; } = new List<ICallbackUpdate>();
        private List<WcfToolUpdate> mUpdateList;
        /// <summary>
        /// Read only by Validate.
        /// </summary>
        private int mUpdateSourceLocationId;
        private readonly IUserDefinedFieldCacheProvider mUdfCache;

        private string mErrorMessage = string.Empty;

        public ToolServiceUpdater(List<WcfToolUpdate> updateList, int updateSourceLocationId,
            IUserDefinedFieldCacheProvider udfCache)
        {
            mUpdateList = updateList;
            mUpdateSourceLocationId = updateSourceLocationId;
            mUdfCache = udfCache;
        }

        public bool AlwaysWriteLogs => true;
        public virtual bool GeneratesDevicePendingUpdates => false;

        public void ManageUpdate(LogInfo logInfo,
            Microsoft.Practices.Composite.Events.IEventAggregator eventAggregator = null)
        {
            foreach (var update in mUpdateList)
            {
                ToolUpdater updater = null;
                try
                {
                    updater = new ToolUpdater(update, mUdfCache, true, true);
                    updater.ManageUpdate(logInfo);
                    Callbacks.Add(new ToolUpdateCallback(update));
                }
                catch (Exception)
                {
                    if (updater != null)
                    {
                        // Stays empty if the ToolUpdater constructor threw, because no updater
                        // exists to ask.
                        mErrorMessage = updater.GetPreviousInfo() + "\n" + update.LogInfo();
                    }
                    throw;
                }
            }
        }

        public string GetUpdateType()
        {
            return nameof(ToolServiceUpdater);
        }

        public string GetUpdateInfo()
        {
            // Each update's log text is appended with no separator between entries.
            var stringBuilder = new StringBuilder();
            foreach (var update in mUpdateList)
            {
                stringBuilder.Append(update.LogInfo());
            }

            return stringBuilder.ToString();
        }

        public string GetPreviousInfo()
        {
            return mErrorMessage;
        }

        public List<ValidationError> Validate(LogInfo logInfo)
        {
            return WcfToolUpdateValidator.Validate(mUpdateList, logInfo.DbConnection, true,
                mUdfCache, mUpdateSourceLocationId);
        }
    }
}
