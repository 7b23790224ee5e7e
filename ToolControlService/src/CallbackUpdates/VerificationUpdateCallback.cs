using System;
using Common;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
    /// <summary>
    /// Calls back all connected devices.
    /// </summary>
    public class VerificationUpdateCallback : ICallbackUpdate
    {
        #region Fields
        private WcfVerificationUpdate mUpdate;

        #endregion
        public VerificationUpdateCallback(WcfVerificationUpdate update)
        {
            mUpdate = update;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            // Verification changes reach admins and devices through one OnVerificationUpdated
            // call.
            return callback => callback.OnVerificationUpdated(mUpdate);
        }

        /// <summary>
        /// Retrieves the action to open a callback without source and send to device.
        /// </summary>
        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            return callback => callback.OnVerificationUpdated(mUpdate);
        }

        /// <summary>
        /// For logging callbacks sent.
        /// </summary>
        public string LogInfo()
        {
            return GetType().Name;
        }
    }
}
