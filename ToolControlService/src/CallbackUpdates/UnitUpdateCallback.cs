using System;
using Common;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
    /// <summary>
    /// Calls back all connected devices.
    /// </summary>
    public class UnitUpdateCallback : ICallbackUpdate
    {
        #region Fields
        private WcfUnit mUpdate;

        #endregion
        public UnitUpdateCallback(WcfUnit update)
        {
            mUpdate = update;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            // Admins and devices both receive unit changes through the same OnUnitUpdated call.
            return callback => callback.OnUnitUpdated(mUpdate);
        }

        /// <summary>
        /// Retrieves the action to open a callback without source and send to device.
        /// </summary>
        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            return callback => callback.OnUnitUpdated(mUpdate);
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
