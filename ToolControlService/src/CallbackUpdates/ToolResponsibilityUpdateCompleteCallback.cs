using System;
using Common;
using ToolControlSystem.Interfaces;

namespace ToolControlService.CallbackUpdates
{
    /// <summary>
    /// Provides the interface for notifying users when a tool's responsibility update is complete.
    /// </summary>
    public class ToolResponsibilityUpdateCompleteCallback : ICallbackUpdate
    {
        #region Fields

        private readonly int mToolId;
        private readonly int mDeviceLocationId;

        #endregion

        public ToolResponsibilityUpdateCompleteCallback(int toolId, int deviceLocationId)
        {
            mToolId = toolId;
            mDeviceLocationId = deviceLocationId;
        }

        #region Public Methods
        /// <summary>
        /// Admin clients learn that a tool's responsibility change has finished at the given device
        /// location.
        /// </summary>
        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            return callback => callback.OnToolResponsibilityUpdateComplete(mToolId, mDeviceLocationId);
        }

        /// <summary>
        /// Retrieves the action to open a callback without source and send to device.
        /// </summary>
        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            return callback => callback.OnToolResponsibilityUpdateComplete(mToolId, mDeviceLocationId);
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
