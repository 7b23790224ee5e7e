/*
 * Carries a seat session start request to device clients only. The stored event info and session
 * employee id are passed, in constructor order, to OnSeatSessionStartRequest by the delegate from
 * GetDeviceUpdate. GetAdminUpdate throws NotSupportedException, so it must not be routed to
 * admins.
 */
using System;
using ToolControlSystem;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
    public class SeatSessionStartRequestCallback : ICallbackUpdate
    {
        private EventLogInfo mEventInfo;
        private Int32 mSessionEmpId;

        public SeatSessionStartRequestCallback(EventLogInfo eventInfo, Int32 sessionEmpId)
        {
            mEventInfo = eventInfo;
            mSessionEmpId = sessionEmpId;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            throw new NotSupportedException();
        }

        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            return callback => callback.OnSeatSessionStartRequest(mEventInfo, mSessionEmpId);
        }

        public string LogInfo()
        {
            return GetType().Name;
        }
    }
}
