/*
 * Packages a list of default-tool updates, sent in one OnDefaultToolsUpdated call to either admin
 * or device callbacks, together with the pending-update batch it belongs to, which is exposed
 * through IBatchedCallbackUpdate.
 */
using ToolControlSystem.Wcf;
using ToolControlSystem.Enums;
using System.Collections.Generic;
using System;
using Common;
using ToolControlSystem;
using ToolControlSystem.Interfaces;

namespace ToolControlService.CallbackUpdates
{
    public class DefaultToolUpdateCallback : IBatchedCallbackUpdate
    {
        #region Properties
        
        /// <summary>
        /// Held by reference, not copied, so any later change the caller makes to this list is what
        /// the delegates send when they run.
        /// </summary>
        readonly List<WcfDefaultTool> mUpdateList;

        public List<WcfPendingUpdate> BatchedPendingUpdates { get; }

        #endregion

        #region Construction

        public DefaultToolUpdateCallback(List<WcfDefaultTool> updateList, List<WcfPendingUpdate> pendingUpdateBatch)
        {
            mUpdateList = updateList;
            BatchedPendingUpdates = pendingUpdateBatch;
        }

        #endregion

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
            => (callback) => callback.OnDefaultToolsUpdated(defaultToolUpdateList: mUpdateList);

        public Action<IDeviceServiceCallback> GetDeviceUpdate()
            => (callback) => callback.OnDefaultToolsUpdated(defaultToolUpdateList: mUpdateList);

        public string LogInfo()
            => GetType().Name;
    }
}
