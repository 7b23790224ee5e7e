/*
 * Carries a tool responsibility update plus an employee id to device clients only; the admin path
 * throws.
 */
using System;
using Common;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
namespace ToolControlService.CallbackUpdates
{
    /// <summary>
    /// Provides the interface for notifying devices of updates to tool responsibility.
    /// </summary>
    public class ToolResponsibilityUpdateCallback : ICallbackUpdate
    {
        #region Fields
        private WcfToolResponsibilityUpdate mUpdate;
        private int mRespEmpId;
        #endregion

        public ToolResponsibilityUpdateCallback(WcfToolResponsibilityUpdate update, int respEmpId)
        {
            mUpdate = update;
            mRespEmpId = respEmpId;
        }

        #region Public Methods
        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            // If an admin channel reaches this, ChannelManager.SendCallback's general catch aborts
            // that channel and rethrows a ToolControlException.
            throw new NotSupportedException();
        }

        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            // The lambda reads the fields when the device channel invokes it, not when this method
            // returns.
            return callback => callback.OnToolResponsibilityUpdate(mUpdate, mRespEmpId);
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
