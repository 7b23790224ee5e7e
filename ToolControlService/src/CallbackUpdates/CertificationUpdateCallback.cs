/*
 * Holds one certification record and turns it into callback delegates for admin clients and
 * devices; both delegates call OnCertificationUpdated with the same stored instance, nothing is
 * sent until a caller invokes them, and LogInfo gives just the class name.
 */
using ToolControlSystem.Wcf;
using System;
using ToolControlSystem.Interfaces;

namespace ToolControlService.CallbackUpdates
{
    public class CertificationUpdateCallback : ICallbackUpdate
    {
        private WcfCertification mUpdate;

        public CertificationUpdateCallback(WcfCertification update)
        { 
            mUpdate = update;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
            => (callback) => callback.OnCertificationUpdated(certificationUpdate: mUpdate);

        public Action<IDeviceServiceCallback> GetDeviceUpdate()
            => (callback) => callback.OnCertificationUpdated(certificationUpdate: mUpdate);

        public string LogInfo()
            => GetType().Name;
    }
}
