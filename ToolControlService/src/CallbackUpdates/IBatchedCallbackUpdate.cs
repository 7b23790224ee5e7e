using System.Collections.Generic;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
    /// <summary>
    /// A callback update that carries a batch of pending updates.
    /// </summary>
    internal interface IBatchedCallbackUpdate : ICallbackUpdate
    {
        /// <summary>
        /// The pending updates carried together in this single callback.
        /// </summary>
        List<WcfPendingUpdate> BatchedPendingUpdates { get; }
    }
}
