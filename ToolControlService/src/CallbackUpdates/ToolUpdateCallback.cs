using System;
using Common;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
namespace ToolControlService.CallbackUpdates
{
    /// <summary>
    /// Provides the interface for notifying admin clients of updates to tools.
    /// </summary>
    public class ToolUpdateCallback : ICallbackUpdate
    {
        #region Fields
        private WcfToolUpdate mUpdate;
        #endregion

        public ToolUpdateCallback(WcfToolUpdate update)
        {
            mUpdate = update;
        }

        #region Public Methods
        /// <summary>
        /// Tool updates go only to admin clients; GetDeviceUpdate throws for device channels.
        /// </summary>
        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            return callback => callback.OnToolUpdated(mUpdate);
        }

        /// <summary>
        /// Not supported: a device ChannelManager given this update fails inside SendCallback.
        /// </summary>
        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            throw new NotSupportedException();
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
