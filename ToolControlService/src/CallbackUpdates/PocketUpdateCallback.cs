/*
 * Holds three update wrappers. A plain pocket update goes to admin clients only. A pocket change
 * that also carries the responsible employee id goes to device clients only. A seat attendant
 * login request, carrying just an employee id, is also device-only. Requesting the unsupported
 * channel from any of them throws NotSupportedException.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
    public class PocketUpdateCallback : ICallbackUpdate
    {
        private WcfPocket mUpdate;

        public PocketUpdateCallback(WcfPocket update)
        {
            mUpdate = update;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            return callback => callback.OnPocketUpdated(mUpdate);
        }

        /// <summary>
        /// Device clients get pocket data from PocketChangeUpdateCallback in this file, which also
        /// sends the responsible employee id.
        /// </summary>
        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            throw new NotSupportedException();
        }

        public string LogInfo()
        {
            return GetType().Name;
        }
    }

    /// <summary>
    /// This device-only counterpart of PocketUpdateCallback passes the pocket together with the
    /// responsible employee id to OnPocketChangeUpdate.
    /// </summary>
    public class PocketChangeUpdateCallback : ICallbackUpdate
    {
        private WcfPocket mUpdate;
        private int mRespEmpId;

        public PocketChangeUpdateCallback(WcfPocket update, int respEmpId)
        {
            mUpdate = update;
            mRespEmpId = respEmpId;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            throw new NotSupportedException();
        }

        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            return callback => callback.OnPocketChangeUpdate(mUpdate, mRespEmpId);
        }

        public string LogInfo()
        {
            return GetType().Name;
        }
    }

    /// <summary>
    /// Device-only request that holds just the responsible employee id and forwards it to
    /// OnSeatAttendantLoginRequest.
    /// </summary>
    public class SeatAttendantLoginRequestCallback : ICallbackUpdate
    {
        private int mRespEmpId;

        public SeatAttendantLoginRequestCallback(int respEmpId)
        {
            mRespEmpId = respEmpId;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            throw new NotSupportedException();
        }

        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            return callback => callback.OnSeatAttendantLoginRequest(mRespEmpId);
        }

        public string LogInfo()
        {
            return GetType().Name;
        }
    }
}
