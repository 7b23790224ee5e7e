/*
 * Wraps a completed file transfer request for both admin and device clients. The delegates
 * returned by GetAdminUpdate and GetDeviceUpdate both hand the stored request to
 * OnFileTransferComplete on whichever callback they are run against.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
    public class FileTransferCompleteCallback : ICallbackUpdate
    {
        private WcfFileTransferRequest mUpdate;

        public FileTransferCompleteCallback(WcfFileTransferRequest update)
        {
            mUpdate = update;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            return callback => callback.OnFileTransferComplete(mUpdate);
        }

        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            return callback => callback.OnFileTransferComplete(mUpdate);
        }

        public string LogInfo()
        {
            return GetType().Name;
        }
    }
}
