/*
 * Keeps the admin ChannelManager objects in a list guarded by one lock, so channels can be added
 * and removed from other threads while updates fan out. A broadcast copies the list first, then
 * queues every update on each copied channel.
 */
using System.Collections.Generic;
using Common;
using ToolControlService.CallbackUpdates;

namespace ToolControlService.CallbackManagement
{
    /// <summary>
    /// A thread safe object for managing a list of admin client callback channels.
    /// </summary>
    public class AdminChannelList : IChannelListManager
    {
        #region Fields
        private List<ChannelManager> mChannelList = new List<ChannelManager>();
        private object listLock = new object();
        #endregion

        #region Channel List Methods

        /// <summary>
        /// Copying under the lock lets callers loop without holding it, so a channel removed
        /// mid-broadcast still gets this round's updates.
        /// </summary>
        private ChannelManager[] GetSafeChannelArray()
        {
            lock (listLock)
            {
                return mChannelList.ToArray();
            }
        }

        public void AddChannel(ChannelManager channel)
        {
            lock (listLock)
            {
                mChannelList.Add(channel);
                Log.Write($"Channel count {mChannelList.Count}");
            }
        }

        public void RemoveChannel(ChannelManager channel)
        {
            lock (listLock)
            {
                // List.Remove drops only the first match, so a channel added twice stays listed
                // after one removal.
                mChannelList.Remove(channel);
                Log.Write($"Channel count {mChannelList.Count}");
            }
        }

        /// <summary>
        /// Sends callbacks to all connected administrative clients.
        /// </summary>
        public void SendCallbacksToAllAdmins(IEnumerable<ICallbackUpdate> callbackUpdates)
        {
            foreach (ChannelManager manager in GetSafeChannelArray())
            {
                // The sequence is enumerated once per channel, so a lazily built sequence is
                // rebuilt for each one.
                foreach (ICallbackUpdate callback in callbackUpdates)
                {
                    manager.AddCallback(callback);
                }
            }
        }

        public bool Contains(ChannelManager channel)
        {
            lock (listLock)
            {
                return mChannelList.Contains(channel);
            }
        }
        #endregion
    }
}
