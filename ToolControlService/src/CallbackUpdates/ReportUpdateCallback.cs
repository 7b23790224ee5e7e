/*
 * Packages a report update for admin clients only. GetAdminUpdate forwards it to OnReportUpdated,
 * and GetDeviceUpdate throws NotSupportedException, so it must not be routed to devices.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
    public class ReportUpdateCallback : ICallbackUpdate
    {
        private WcfReport mUpdate;

        public ReportUpdateCallback(WcfReport update)
        {
            mUpdate = update;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            return callback => callback.OnReportUpdated(mUpdate);
        }

        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            throw new NotSupportedException();
        }

        public string LogInfo()
        {
            return GetType().Name;
        }
    }
}
