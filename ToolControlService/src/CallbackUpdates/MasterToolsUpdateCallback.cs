/*
 * Sends a batch of master tool updates to both admin and device clients. It also implements
 * IBatchedCallbackUpdate, exposing the pending-update batch given to the constructor, so code can
 * see which pending entries this one callback covers.
 */
using System;
using System.Collections.Generic;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
    public class MasterToolsUpdateCallback : IBatchedCallbackUpdate, ICallbackUpdate
    {
        private readonly List<WcfMasterToolUpdate> mUpdateList;

        public List<WcfPendingUpdate> BatchedPendingUpdates { get; }

        public MasterToolsUpdateCallback(List<WcfMasterToolUpdate> updateList, List<WcfPendingUpdate> pendingUpdateBatch)
        {
            mUpdateList = updateList;
            BatchedPendingUpdates = pendingUpdateBatch;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            return callback => callback.OnMasterToolsUpdated(mUpdateList);
        }

        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            return callback => callback.OnMasterToolsUpdated(mUpdateList);
        }

        public string LogInfo()
        {
            // If mUpdateList is null, the null-conditional operator yields null, and String.Format
            // writes that argument as an empty string, giving for example
            // "MasterToolsUpdateCallback: batch size ".
            return String.Format("{0}: batch size {1}", GetType().Name, mUpdateList?.Count);
        }
    }
}
