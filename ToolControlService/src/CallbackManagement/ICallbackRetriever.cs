/*
 * Contract for receivers that take callback updates through AddCallback or ExecuteCallback and are
 * bound to a ChannelManager through a write-only property.
 */
using ToolControlService.CallbackUpdates;

namespace ToolControlService.CallbackManagement
{
    public interface ICallbackRetriever
    {
        void AddCallback(ICallbackUpdate callback);

        void ExecuteCallback(ICallbackUpdate callback);

        ChannelManager CallbackChannel
        {
            set;
        }
    }
}
