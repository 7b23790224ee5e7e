using System.Data.Common;
using System.ServiceModel;
using ToolControlService.CallbackUpdates;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackManagement
{
    /// <summary>
    /// Provides methods to create ChannelManager objects.
    /// </summary>
    public static class ChannelManagerFactory
    {
        /// <summary>
        /// Creates a new ChannelManager using the current service context callback channel. The new callback channel
        /// will be added to the locked list.
        /// </summary>
        /// <param name="listManager">The object that manages the list of channels.</param>
        public static ChannelManager CreateAdminChannelManager(IChannelListManager listManager)
        {
            // Must run inside a WCF operation; OperationContext.Current is null otherwise.
            ICommunicationObject wcfCallbackChannel = (ICommunicationObject)OperationContext.Current.GetCallbackChannel<IAdminClientServiceCallback>();
            AdminCallbackRetriever callbackRetriever = new AdminCallbackRetriever();
            ChannelManager channelManager = new ChannelManager(wcfCallbackChannel, listManager, callbackRetriever, false);
            // The manager is built fully, with events hooked, before it is listed, so broadcasts
            // never see one that is only half ready.
            listManager.AddChannel(channelManager);

            return channelManager;
        }

        /// <summary>
        /// Creates a new ChannelManager using the current service context callback channel. The new callback channel
        /// will be added to the locked list.
        /// </summary>
        /// <param name="listManager">The object that manages the list of channels.</param>
        public static ChannelManagerDevice CreateDeviceChannelManager(IChannelListManager listManager, DbConnectionStringBuilder dbConnectionString,
            WcfDevice device, WcfLocation deviceLocation, IUserDefinedFieldCacheProvider udfCache)
        {
            // Must be called within a device service operation so that the callback channel
            // belongs to the calling device.
            ICommunicationObject wcfCallbackChannel = (ICommunicationObject)OperationContext.Current.GetCallbackChannel<IDeviceServiceCallback>();

            DeviceCallbackRetriever callbackRetriever = new DeviceCallbackRetriever(dbConnectionString, deviceLocation, udfCache);
            // The serial number and location id are stored on the manager, and the heartbeat is
            // set on creation.
            ChannelManagerDevice channelManager = new ChannelManagerDevice(wcfCallbackChannel, listManager, callbackRetriever, device.SerialNumber, deviceLocation.Id);

            listManager.AddChannel(channelManager);
            return channelManager;
        }
    }
}
