using System;
using System.Collections.Generic;
using System.Threading;
using Common;
using ToolControlService.CallbackUpdates;
using ToolControlSystem;

namespace ToolControlService.CallbackManagement
{
    /// <summary>
    /// Sends admin callbacks one at a time, in enqueue order, on a single thread-pool worker per
    /// channel.
    /// </summary>
    public class AdminCallbackRetriever : ICallbackRetriever
    {
        #region Fields

        private Queue<ICallbackUpdate> mCallbackQueue = new Queue<ICallbackUpdate>();
        private object mQueueLock = new object();
        /// <summary>
        /// True while a worker owns the queue; it is set and cleared only under mQueueLock so that
        /// no two workers ever run at once.
        /// </summary>
        private volatile bool mCallbackBusy;
        private ChannelManager mChannelManager;

        #endregion

        /// <summary>
        /// Creates a queued callback retriever for admin and host clients.
        /// </summary>
        public AdminCallbackRetriever()
        {

        }

        public ChannelManager CallbackChannel
        {
            // ChannelManager sets this in its constructor; it must be set before the first
            // callback is processed.
            set { mChannelManager = value; }
        }

        #region Implementation of ICallbackRetriever

        /// <summary>
        /// Adds the callback to a queue. If a queue is not being processed a new thread is spun up to process the queue.
        /// </summary>
        /// <param name="callback"></param>
        public void AddCallback(ICallbackUpdate callback)
        {
            lock (mQueueLock)
            {
                mCallbackQueue.Enqueue(callback);

                // Starting a worker only when none is running keeps delivery in order; a second
                // worker could send updates out of sequence.
                if (!mCallbackBusy)
                {
                    mCallbackBusy = true;
                    // Queue a work item to process the queue
                    ThreadPool.QueueUserWorkItem(ProcessCallbackQueue);
                }
            }
        }

        /// <summary>
        /// AdminCallbackRetriever queues callbacks to be made at a later time.
        /// </summary>
        public void ExecuteCallback(ICallbackUpdate callback)
        {
            // Admin updates are always queued; synchronous execution is not offered here.
            throw new NotSupportedException();
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Thread safe method that dequeues an item from the callback queue.
        /// </summary>
        private ICallbackUpdate PullCallbackFromQueue()
        {
            lock (mQueueLock)
            {
                // The busy flag is cleared under the same lock as the empty check, so a callback
                // enqueued right after still starts a new worker.
                if (mCallbackQueue.Count == 0)
                {
                    mCallbackBusy = false;
                    return null;
                }

                return mCallbackQueue.Dequeue();
            }
        }

        /// <summary>
        /// Thread safe method that dequeues an item from the callback queue and runs the callback.
        /// </summary>
        private void ProcessCallbackQueue(object threadContext)
        {
            bool endLoop = false;
            while (!endLoop)
            {
                ICallbackUpdate callback = PullCallbackFromQueue();
                if (callback != null)
                {
                    try
                    {
                        mChannelManager.SendCallback(callback);
                    }
                    catch (ToolControlException)
                    {
                        // A failed send stops the worker. The busy flag is cleared under the lock,
                        // so the next AddCallback starts a new worker for what is still queued.
                        lock (mQueueLock)
                        {
                            mCallbackBusy = false;
                        }
                        endLoop = true;
                        continue;
                    }
                }
                else
                {
                    endLoop = true;
                }
            }
        }
        #endregion
    }
}
