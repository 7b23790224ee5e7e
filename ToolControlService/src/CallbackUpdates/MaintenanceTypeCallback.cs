/*
 * Wraps a maintenance type record for both admin and device clients. The delegates from
 * GetAdminUpdate and GetDeviceUpdate each forward the stored record to OnMaintenanceTypeUpdated on
 * the callback they are given.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
    public class MaintenanceTypeCallback : ICallbackUpdate
    {
        private WcfMaintenanceType mUpdate;

        public MaintenanceTypeCallback(WcfMaintenanceType update)
        {
            mUpdate = update;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            return callback => callback.OnMaintenanceTypeUpdated(mUpdate);
        }

        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            return callback => callback.OnMaintenanceTypeUpdated(mUpdate);
        }

        public string LogInfo()
        {
            return GetType().Name;
        }
    }
}
