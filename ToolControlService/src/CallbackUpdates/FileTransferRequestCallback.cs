/*
 * Carries a file transfer request to device clients only. GetDeviceUpdate returns a delegate that
 * calls OnFileTransferRequest with the readonly request, and GetAdminUpdate throws
 * NotSupportedException, so this update must not be routed to admin clients.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
    public class FileTransferRequestCallback : ICallbackUpdate
    {
        private readonly WcfFileTransferRequest mUpdate;

        public FileTransferRequestCallback(WcfFileTransferRequest update)
        {
            mUpdate = update;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            throw new NotSupportedException();
        }

        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            return callback => callback.OnFileTransferRequest(mUpdate);
        }

        public string LogInfo()
        {
            return GetType().Name;
        }
    }
}
