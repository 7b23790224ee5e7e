using System;
using Common;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
    /// <summary>
    /// Calls back all connected devices.
    /// </summary>
    public class UserDefinedFieldUpdateCallback : ICallbackUpdate
    {
        #region Fields
        private readonly WcfUserDefinedField mUpdate;
        #endregion
        public UserDefinedFieldUpdateCallback(WcfUserDefinedField update)
        {
            mUpdate = update;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            // Custom field changes reach admins and devices through one OnUserDefinedFieldUpdated
            // call.
            return callback => callback.OnUserDefinedFieldUpdated(mUpdate);
        }

        /// <summary>
        /// Retrieves the action to open a callback without source and send to device.
        /// </summary>
        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            return callback => callback.OnUserDefinedFieldUpdated(mUpdate);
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
