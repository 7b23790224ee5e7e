/*
 * Wraps a local file server record so it can be sent to both admin and device clients. Each Get
 * method returns a delegate that calls OnLocalFileServerUpdated with the stored record.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
    public class LocalFileServerUpdateCallback : ICallbackUpdate
    {
        private WcfLocalFileServer mUpdate;

        public LocalFileServerUpdateCallback(WcfLocalFileServer update)
        {
            mUpdate = update;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            return callback => callback.OnLocalFileServerUpdated(mUpdate);
        }

        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            return callback => callback.OnLocalFileServerUpdated(mUpdate);
        }

        public string LogInfo()
        {
            return GetType().Name;
        }
    }
}
