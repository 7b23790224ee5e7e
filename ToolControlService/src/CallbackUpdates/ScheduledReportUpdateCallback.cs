/*
 * Packages a scheduled report for admin clients only. GetAdminUpdate returns a delegate calling
 * OnScheduledReportsUpdated, and GetDeviceUpdate throws NotSupportedException, so callers must
 * never ask it for a device delegate.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
    public class ScheduledReportUpdateCallback : ICallbackUpdate
    {
        private WcfScheduledReport mUpdate;

        public ScheduledReportUpdateCallback(WcfScheduledReport update)
        {
            mUpdate = update;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            return callback => callback.OnScheduledReportsUpdated(mUpdate);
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
