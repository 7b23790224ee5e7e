using System;
using Common;
using ToolControlSystem.Interfaces;
namespace ToolControlService.CallbackUpdates
{
    
    /// <summary>
    /// Provides the interface for notifying devices of updates to ToolInstanceMaster.
    /// </summary>
    public class ToolInstanceMasterUpdateCallback : ICallbackUpdate
    {
        #region Fields
        private readonly int mToolId;
        private readonly int mNewMasterToolId;
        private readonly int mRespEmpId;
        #endregion
        
        public ToolInstanceMasterUpdateCallback(int toolId, int newMasterId, int respEmpId)
        {
            mToolId = toolId;
            mNewMasterToolId = newMasterId;
            mRespEmpId = respEmpId;
        }

        #region Public Methods
        /// <summary>
        /// Not supported: this update is only for device channels, so an admin ChannelManager that
        /// receives it fails inside SendCallback.
        /// </summary>
        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Retrieves the action to open a callback without source and send to device.
        /// </summary>
        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            // The three ids are captured at construction and passed unchanged to every device this
            // update goes to.
            return callback => callback.OnToolInstanceMasterUpdate(mToolId, mNewMasterToolId, mRespEmpId);
        }

        /// <summary>
        /// For logging callbacks sent.
        /// </summary>
        public string LogInfo()
        {
            return GetType().Name;
        }
        #endregion
    }
}
