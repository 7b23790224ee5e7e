/*
 * Wraps one employee update so it can be sent to both admin and device clients. Each Get method
 * returns a delegate that, when run against a callback, calls OnEmployeeUpdated with the stored
 * update.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
    public class EmployeeUpdateCallback : ICallbackUpdate
    {
        private WcfEmployeeUpdate mUpdate;

        public EmployeeUpdateCallback(WcfEmployeeUpdate update)
        {
            mUpdate = update;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            return callback => callback.OnEmployeeUpdated(mUpdate);
        }

        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            return callback => callback.OnEmployeeUpdated(mUpdate);
        }

        public string LogInfo()
        {
            return GetType().Name;
        }
    }
}
