using System;
using Common;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
    /// <summary>
    /// Calls back all connected devices.
    /// </summary>
    public class ToolQuantityMonitorCallback : ICallbackUpdate
    {
        #region Fields
        private readonly WcfToolQuantityMonitor mUpdate;

        #endregion
        public ToolQuantityMonitorCallback(WcfToolQuantityMonitor update)
        {
            mUpdate = update;
        }

        /// <summary>
        /// Not supported: quantity monitor updates go only to device channels.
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
            // The same WcfToolQuantityMonitor instance is captured and passed to every device
            // callback built from this update.
            return callback => callback.OnToolQuantityMonitorUpdated(mUpdate);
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
