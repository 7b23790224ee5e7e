using System.Data.Common;
using ToolControlService.CallbackUpdates;

namespace ToolControlService
{
    /// <summary>
    /// Methods in the service that can be called by the Admin interface
    /// </summary>
    public interface IMediator_AdminInterface
    {
        DbConnectionStringBuilder DbConnectionString { get; }
        /// <summary>
        /// The callback is sent to the device at deviceLocationId on behalf of the logged-in
        /// employee.
        /// </summary>
        string RequestDeviceUpdater(ICallbackUpdate callbackUpdate, int loggedInEmployeeId, int deviceLocationId);
    }
}
