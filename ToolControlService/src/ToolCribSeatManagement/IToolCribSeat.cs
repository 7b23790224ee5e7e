/*
 * Exposes, read-only, the ChannelManager that serves as a seat's admin channel.
 */
using ToolControlService.CallbackManagement;

namespace ToolControlService.ToolCribSeatManagement
{
    public interface IToolCribSeat
    {
        ChannelManager AdminChannel { get; }
    }
}
