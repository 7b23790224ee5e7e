/*
 * Carries a seat session completion request to device clients only. The constructor takes the
 * event log info first and the session employee id second. The delegate from GetDeviceUpdate
 * passes them to OnSeatSessionCompleteRequest in that same order. GetAdminUpdate throws
 * NotSupportedException.
 */
using System;
using ToolControlSystem;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
    public class SeatSessionCompleteRequestCallback : ICallbackUpdate
    {
        private Int32 mSessionEmpId;
        private EventLogInfo mEventLogInfo;

        public SeatSessionCompleteRequestCallback(EventLogInfo eventLogInfo, Int32 sessionEmpId)
        {
            mSessionEmpId = sessionEmpId;
            mEventLogInfo = eventLogInfo;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            throw new NotSupportedException();
        }

        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            return callback => callback.OnSeatSessionCompleteRequest(mEventLogInfo, mSessionEmpId);
        }

        public string LogInfo()
        {
            return GetType().Name;
        }
    }
}
