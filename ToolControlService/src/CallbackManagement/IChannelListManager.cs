/*
 * Contract for registering and unregistering ChannelManager instances. DeviceChannelList
 * implements it for device channels.
 */
namespace ToolControlService.CallbackManagement
{
    public interface IChannelListManager
    {
        void AddChannel(ChannelManager channel);

        void RemoveChannel(ChannelManager channel);
    }
}
