/*
 * Wraps a shift record for both admin and device clients. Each Get method returns a delegate that
 * forwards the stored shift to OnShiftUpdated.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
    public class ShiftUpdateCallback : ICallbackUpdate
    {
        private WcfShift mUpdate;

        public ShiftUpdateCallback(WcfShift update)
        {
            mUpdate = update;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            return callback => callback.OnShiftUpdated(mUpdate);
        }

        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            return callback => callback.OnShiftUpdated(mUpdate);
        }

        public string LogInfo()
        {
            return GetType().Name;
        }
    }
}
