/*
 * Carries a seat attendant logout request to device clients only. It holds just the responsible
 * employee id, which the delegate passes to OnSeatAttendantLogoutRequest. GetAdminUpdate throws
 * NotSupportedException.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
    public class SeatAttendantLogoutRequestCallback : ICallbackUpdate
    {
        private int mRespEmpId;

        public SeatAttendantLogoutRequestCallback(int respEmpId)
        {
            mRespEmpId = respEmpId;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            throw new NotSupportedException();
        }

        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            return callback => callback.OnSeatAttendantLogoutRequest(mRespEmpId);
        }

        public string LogInfo()
        {
            return GetType().Name;
        }
    }
}
