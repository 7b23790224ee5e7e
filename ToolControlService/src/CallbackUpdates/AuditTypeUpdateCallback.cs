/*
 * Wraps one audit-type update for fan-out: GetAdminUpdate and GetDeviceUpdate each return a
 * delegate that passes the same stored update to OnAuditTypeUpdated on whichever callback it is
 * invoked with, and LogInfo reports only the class name.
 */
using ToolControlSystem.Wcf;
using System;
using ToolControlSystem.Interfaces;

namespace ToolControlService.CallbackUpdates
{
    public class AuditTypeUpdateCallback : ICallbackUpdate
    {
        private WcfAuditTypeUpdate mUpdate;

        public AuditTypeUpdateCallback(WcfAuditTypeUpdate update)
        {
            mUpdate = update;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
            => (callback) => callback.OnAuditTypeUpdated(auditTypeUpdate: mUpdate);

        public Action<IDeviceServiceCallback> GetDeviceUpdate()
            => (callback) => callback.OnAuditTypeUpdated(auditTypeUpdate: mUpdate);

        public string LogInfo()
            => GetType().Name;
    }
}
