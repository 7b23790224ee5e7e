using System;
using System.ServiceModel;
using Common;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using System.Linq;

namespace ToolControlService.CallbackManagement
{
    /// <summary>
    /// Manages a WCF callback channel.
    /// </summary>
    public class ChannelManager
    {
        #region Fields
        private ICommunicationObject mCallbackChannel;
        private ICallbackRetriever mCallbackRetriever;
        private IChannelListManager mListManager;

        private bool mIsDeviceChannel;

        #endregion

        /// <summary>
        /// Creates a new instances of the ChannelManager class.
        /// </summary>
        /// <param name="callbackChannel">The WCF callback channel.</param>
        /// <param name="listManager">The IChannelListManager object to use as the target for updating.</param>
        /// <param name="callbackRetriever">The ICallbackRetriever object for retrieving callbacks.</param>
        public ChannelManager(ICommunicationObject callbackChannel, IChannelListManager listManager, ICallbackRetriever callbackRetriever, bool isDeviceChannel)
        {
            mIsDeviceChannel = isDeviceChannel;
            mCallbackRetriever = callbackRetriever;
            // The retriever links back to this manager so its worker can call SendCallback.
            mCallbackRetriever.CallbackChannel = this;

            mListManager = listManager;

            // Closing or faulting removes this manager from its list; the handlers unsubscribe
            // themselves, so removal happens once per event path.
            callbackChannel.Closed += OnCallbackChannelClosed;
            callbackChannel.Faulted += OnCallbackChannelFaulted;

            mCallbackChannel = callbackChannel;
        }

        /// <summary>
        /// Adds a callback to the callback queue. This callback will be sent asynchronously.
        /// </summary>
        /// <param name="callback"></param>
        public void AddCallback(ICallbackUpdate callback)
        {
            mCallbackRetriever.AddCallback(callback);
        }

        /// <summary>
        /// Executes a callback directly without first adding it to the callback queue. The callback will be executed
        /// synchronously. Relatively quick callbacks should be added to the queue instead of directly executing them.
        /// </summary>
        /// <param name="callback"></param>
        public void ExecuteCallback(ICallbackUpdate callback)
        {
            mCallbackRetriever.ExecuteCallback(callback);
        }

        public void RemoveChannel()
        {
            mListManager.RemoveChannel(this);
        }

        /// <summary>
        /// Sends the callback immediately.
        /// </summary>
        public void SendCallback(ICallbackUpdate callback)
        {
            // Any state other than Opened fails immediately with CallbackChannelNotOpen, and
            // nothing is sent.
            if (mCallbackChannel.State == CommunicationState.Opened)
            {
                // If a fault is generated here it needs to be reported back to the M2M device so it can update its
                // IUpdateResult object, and not just this host application. The fault will cause the callback 
                // retriever's processing queue to abort its related callbacks. The callback retriever must be the only 
                // one that throws ToolControlExceptions and starts or continues aborting a callback queue.
                try
                {
                    // The channel type picks the delegate; an update with no delegate for that
                    // side throws NotSupportedException, which the general catch handles by
                    // aborting the channel.
                    if (mIsDeviceChannel)
                        callback.GetDeviceUpdate()(mCallbackChannel as IDeviceServiceCallback);
                    else
                        callback.GetAdminUpdate()(mCallbackChannel as IAdminClientServiceCallback);
                }
                catch (FaultException<ToolControlSystem.Wcf.CustomFault> ex)
                {
                    Log.Write(Log.Type.Error, "Failed: " + callback.LogInfo() + "; Details: " + ex.Detail.GetConditionForLog());
                    // Validation faults that carry error details become a
                    // ToolControlValidationException; every other fault condition is passed on as
                    // a plain ToolControlException.
                    if(ex.Detail.Condition.Condition == ConditionCodes.ValidationFailed && ex.Detail.ValidationErrors != null)
                    {
                        throw new ToolControlValidationException(ex.Detail.Condition.Location, ex.Detail.ValidationErrors.ToList());
                    }
                    else
                    {
                        throw new ToolControlException(ex.Detail.Condition, null);
                    }
                }
                catch (Exception ex)
                {
                    // Any non-fault failure aborts the channel; the abort raises Faulted or
                    // Closed, which removes this manager from the list.
                    Log.Write(Log.Type.Error, $"Failed to execute callback: {callback.LogInfo()}; Ex: {ex}");
                    try
                    {
                        mCallbackChannel.Abort();
                    }
                    catch (Exception)
                    {
                        Log.Write("Unable to abort callback channel.");
                    }

                    // All failures end as ToolControlException, so the retriever's queue loop
                    // stops.
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.Fault, ConditionLocations.MainService_CallbackUpdates, ex.Message), null);
                }
            }
            else
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.CallbackChannelNotOpen, ConditionLocations.MainService_CallbackUpdates, null), null);
            }
        }

        #region Callbacks

        /// <summary>
        /// Handles the event where the callback channel faults.
        /// </summary>
        private void OnCallbackChannelFaulted(object sender, EventArgs e)
        {
            Log.Write("Channel faulted");
            ICommunicationObject channel = sender as ICommunicationObject;
            if (channel == null)
            {
                return;
            }

            // Unsubscribing first keeps the Closed event raised by Abort from running removal a
            // second time.
            channel.Closed -= OnCallbackChannelClosed;
            channel.Faulted -= OnCallbackChannelFaulted;

            RemoveChannel();
            // A faulted channel cannot close cleanly, so it is aborted after it leaves the list.
            channel.Abort();
        }

        /// <summary>
        /// Handles the event where the callback channel closes.
        /// </summary>
        private void OnCallbackChannelClosed(object sender, EventArgs e)
        {
            Log.Write("Channel closed");
            ICommunicationObject channel = sender as ICommunicationObject;
            if (channel == null)
            {
                return;
            }

            channel.Closed -= OnCallbackChannelClosed;
            channel.Faulted -= OnCallbackChannelFaulted;

            RemoveChannel();
        }
        #endregion
    }

    public class ChannelManagerDevice : ChannelManager
    {
        #region Fields
        #endregion

        public ChannelManagerDevice(ICommunicationObject callbackChannel, IChannelListManager listManager, ICallbackRetriever callbackRetriever, string serialNumber, int locationId)
            : base(callbackChannel, listManager, callbackRetriever, true)
        {
            LocationId = locationId;
            SerialNumber = serialNumber;
            // The heartbeat starts at creation, so a new device counts as recently seen.
            UpdateHeartbeat();
        }

        private DateTime mLastHeartBeat;

        public DateTime LastHeartBeat
        {
            get { return mLastHeartBeat; }
        }

        public void UpdateHeartbeat()
        {
            // UTC time keeps comparisons independent of the server's time zone.
            mLastHeartBeat = DateTime.UtcNow;
        }

        public string SerialNumber { get; }

        public int LocationId { get; }
    }
}
