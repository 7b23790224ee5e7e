/*
 * Carries one customization update to devices only: GetDeviceUpdate returns a delegate calling
 * OnCustomizationUpdated with the stored update, while GetAdminUpdate returns null instead of a
 * delegate, and LogInfo gives only the class name.
 */
using ToolControlSystem.Wcf;
using System;
using ToolControlSystem.Interfaces;

namespace ToolControlService.CallbackUpdates
{
    public class CustomizationUpdateCallback : ICallbackUpdate
    {
        #region Properties

        readonly WcfCustomizationUpdate mUpdate;

        #endregion

        public CustomizationUpdateCallback(WcfCustomizationUpdate update)
        {
            mUpdate = update;
        }

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
            => null;

        public Action<IDeviceServiceCallback> GetDeviceUpdate()
            => (callback) => callback.OnCustomizationUpdated(customizationUpdate: mUpdate);

        public string LogInfo()
            => GetType().Name;
    }
}
