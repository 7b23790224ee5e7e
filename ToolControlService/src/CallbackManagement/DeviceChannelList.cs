/*
 * Tracks the device channels that are currently connected and sends callback updates out to them.
 * One lock guards the list. Broadcasts and the online lists work on a copy taken under that lock,
 * so no device call runs while the lock is held. Adding or removing a channel raises StatusChanged
 * for one serial number, and adding also asks the new channel for its pending updates. Calls for a
 * single device first look up its channel by serial number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlService.CallbackManagement
{
    public delegate void DeviceListStatusChangeDelegate(DeviceListStatusChangeInfo info);

    /// <summary>
    /// Each event raised by this class carries a list with exactly one serial number. IsConnecting
    /// is true on add and false on remove.
    /// </summary>
    public class DeviceListStatusChangeInfo
    {
        public bool IsConnecting;
        public List<string> SerialNumbers;
    }

    // should only be ChannelManager objects in the list
    public class DeviceChannelList : IChannelListManager
    {
        /// <summary>
        /// Guarded by mListLock and kept in add order. Add does not check for duplicates, so the
        /// same channel can appear twice.
        /// </summary>
        private readonly List<ChannelManagerDevice> mChannelList = new List<ChannelManagerDevice>();
        private readonly object mListLock = new object();

        /// <summary>
        /// Triggered when a <see cref="ChannelManagerDevice"/> is added to or removed from the list
        /// </summary>
        public event DeviceListStatusChangeDelegate StatusChanged;

        // WARNING: DO NOT put the Log.Write stuff in these methods if it will cause this thread to
        // spam logs and kill the performance of really important messages going through the stream

        private List<ChannelManagerDevice> GetSafeChannelList()
        {
            List<ChannelManagerDevice> channelListCopy;

            lock (mListLock)
            {
                // The copy is taken under the lock so callers can enumerate it while other threads
                // add or remove channels. Channels added after the copy is taken miss that pass.
                channelListCopy = mChannelList.ToList();
            }
            return channelListCopy;
        }

        private ChannelManagerDevice GetSafeDeviceChannelForSerialNumber(string serialNumber)
        {
            ChannelManagerDevice foundChannel;
            lock (mListLock)
            {
                // Uses plain string equality, so case matters. Returns the first match, or null
                // when no channel has that serial number.
                foundChannel = mChannelList.FirstOrDefault(channel => channel.SerialNumber == serialNumber);
            }
            return foundChannel;
        }

        public void AddChannel(ChannelManager channel)
        {
            // Throws InvalidCastException before anything is added if the channel is not a
            // ChannelManagerDevice.
            var newChannel = (ChannelManagerDevice)channel;
            lock (mListLock)
            {
                mChannelList.Add(newChannel);
            }

            // Check if there are any pending updates for the newly connected device
            channel.AddCallback(null);

            // The event follows the pending-update request. If AddCallback throws, the channel
            // stays in the list but no event is raised.
            StatusChangeInvoke(newChannel, true);
        }

        public void RemoveChannel(ChannelManager channel)
        {
            var oldChannel = (ChannelManagerDevice)channel;
            bool success;
            lock (mListLock)
            {
                success = mChannelList.Remove(oldChannel);
            }

            // Only a real removal raises the event, so removing an unknown or already-removed
            // channel does nothing visible.
            if (success)
            {
                StatusChangeInvoke(oldChannel, false);
            }
        }

        private void StatusChangeInvoke(ChannelManagerDevice deviceChannel, bool isConnecting)
        {
            // Handler exceptions are logged and swallowed so a failing subscriber cannot abort
            // AddChannel or RemoveChannel.
            try
            {
                StatusChanged?.Invoke(new DeviceListStatusChangeInfo
                {
                    IsConnecting = isConnecting,
                    SerialNumbers = new List<string> { deviceChannel.SerialNumber },
                });
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        public void SendPendingUpdatesToAllDevices()
        {
            List<ChannelManagerDevice> channelListCopy = GetSafeChannelList();
            foreach (ChannelManagerDevice channel in channelListCopy)
            {
                // A failure on one channel is logged and the loop moves on, so the remaining
                // devices still get their request.
                try
                {
                    channel.AddCallback(null);
                }
                catch (Exception ex)
                {
                    if (channel != null)
                    {
                        Log.Write($"Failed to send pending updates to {channel.SerialNumber}/{channel.LocationId}");
                    }

                    Log.Write(ex);
                }
            }
        }

        public void SendCallbacksToAllDevices(IEnumerable<ICallbackUpdate> callbackUpdates)
        {
            List<ChannelManagerDevice> channelListCopy = GetSafeChannelList();
            foreach (ChannelManagerDevice channel in channelListCopy)
            {
                // The updates are enumerated again for each channel. If one update throws, the
                // rest of the batch is skipped for this channel only.
                try
                {
                    foreach (ICallbackUpdate callbackUpdate in callbackUpdates)
                    {
                        channel.AddCallback(callbackUpdate);
                    }
                }
                catch (Exception e)
                {
                    if (channel != null)
                    {
                        Log.Write($"Failed to send callbacks to {channel.SerialNumber}/{channel.LocationId}");
                    }

                    Log.Write(e);
                }
            }
        }

        public string[] SerialNumbersOnline
        {
            get
            {
                List<ChannelManagerDevice> channelListCopy = GetSafeChannelList();
                // Order follows the order in which channels were added.
                return channelListCopy.Select(c => c.SerialNumber).ToArray();
            }
        }

        public int[] LocationIdsOnline
        {
            get
            {
                List<ChannelManagerDevice> channelListCopy = GetSafeChannelList();
                return channelListCopy.Select(c => c.LocationId).ToArray();
            }
        }
        public void SendPendingUpdatesToDevice(string serialNumber)
        {
            ChannelManagerDevice channel = GetSafeDeviceChannelForSerialNumber(serialNumber);
            // An unknown serial number is ignored without error.
            channel?.AddCallback(null);
        }

        public void ExecuteCallbackOnDevice(string serialNumber, ICallbackUpdate callbackUpdate)
        {
            // The channel is resolved once, so every retry below targets this same object even if
            // it is removed from the list in the meantime.
            ChannelManagerDevice channel = GetSafeDeviceChannelForSerialNumber(serialNumber);

            if (channel == null)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.EndPointDeviceNotConnected, ConditionLocations.LocationWcfBridge));
            }

            // Allows up to 20 retries after the first attempt, 500 ms apart. In the worst case
            // that is 21 calls and about 10 seconds of sleeping, all on the calling thread.
            var retryCount = 20;
            var retryDelay = 500;

            while (true)
            {
                try
                {
                    channel.ExecuteCallback(callbackUpdate);
                }
                catch (ToolControlException ex)
                {
                    // Only MulticastCallback_Exception is retried. Other conditions, and the
                    // failure that comes once retryCount reaches 0, are rethrown. Exceptions that
                    // are not ToolControlException pass straight out.
                    if (ex.Condition.Condition == ConditionCodes.MulticastCallback_Exception &&
                        retryCount != 0)
                    {
                        System.Threading.Thread.Sleep(retryDelay);
                        retryCount--;
                        continue;
                    }

                    throw;
                }
                break;
            }
        }
    }
}
