using System;
using ToolControlSystem.Interfaces;

namespace ToolControlService.CallbackUpdates
{
    /// <summary>
    /// An interface for applying a database update
    /// Supports updating the Admin and Device clients
    /// </summary>
    public interface ICallbackUpdate
    {
        /// <summary>
        /// One update gives separate actions for admin and device clients so each can receive its
        /// own form of the change.
        /// </summary>
        Action<IAdminClientServiceCallback> GetAdminUpdate();

        Action<IDeviceServiceCallback> GetDeviceUpdate();

        /// <summary>
        /// Text written to the log to identify this update.
        /// </summary>
        string LogInfo();
    }
}
