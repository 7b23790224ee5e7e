/*
 * Carries an issued-tool change to device clients only. The constructor stores six values, and the
 * delegate from GetDeviceUpdate passes them to OnIssuedToolChangeUpdate in the same order.
 * GetAdminUpdate throws NotSupportedException.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
    public class IssuedToolUpdateCallback : ICallbackUpdate
    {
        private readonly int mToolId;
        /// <summary>
        /// The employee id, both location ids and the issue time are nullable. They are stored and
        /// forwarded exactly as given, null included, and nothing here checks them or fills in
        /// defaults.
        /// </summary>
        private readonly int? mEmployeeId;
        private readonly int? mLocationId;
        private readonly int? mLocationIdToClear;
        private readonly DateTime? mIssuedTime;
        private readonly int mRespEmpId;

        public IssuedToolUpdateCallback(int toolId, int? employeeId, int? locationId, int? locationIdToClear, DateTime? issuedTime, int respEmpId)
        {
            mToolId = toolId;
            mEmployeeId = employeeId;
            mLocationId = locationId;
            mLocationIdToClear = locationIdToClear;
            mIssuedTime = issuedTime;
            mRespEmpId = respEmpId;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            throw new NotSupportedException();
        }

        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            return callback => callback.OnIssuedToolChangeUpdate(mToolId, mEmployeeId, mLocationId, mLocationIdToClear, mIssuedTime, mRespEmpId);
        }

        public string LogInfo()
        {
            return GetType().Name;
        }
    }
}
