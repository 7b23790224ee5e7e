using System;
using System.Threading;

namespace Common.Timers
{
    /// <summary>
    /// Base of the timers: calls back on a thread-pool thread <see cref="Interval"/> milliseconds
    /// after a start. A restart or stop cancels a callback that is due but has not begun, and the
    /// timer is no longer enabled when the callback runs, so the callback may start or dispose it.
    /// </summary>
    public abstract class AbstractTimer : IDisposable
    {
        private readonly object mLock = new object();
        private readonly Action<AbstractTimer> mCallback;
        private Timer mTimer;
        private int mGeneration;
        private bool mEnabled;
        private bool mDisposed;

        protected AbstractTimer(Action<AbstractTimer> callback, int intervalMilliseconds)
        {
            mCallback = callback ?? throw new ArgumentNullException(nameof(callback));
            Interval = intervalMilliseconds;
        }

        public int Interval { get; private set; }

        public bool Enabled
        {
            get { lock (mLock) { return mEnabled; } }
        }

        public void Start()
        {
            Start(Interval);
        }

        public void Start(int intervalMilliseconds)
        {
            lock (mLock)
            {
                if (mDisposed)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }
                Interval = intervalMilliseconds;
                mEnabled = true;
                mTimer?.Dispose();
                mTimer = new Timer(OnTimer, ++mGeneration, intervalMilliseconds, Timeout.Infinite);
            }
        }

        public void Stop()
        {
            lock (mLock)
            {
                mEnabled = false;
                mGeneration++;
                mTimer?.Dispose();
                mTimer = null;
            }
        }

        private void OnTimer(object generation)
        {
            lock (mLock)
            {
                if (!mEnabled || (int)generation != mGeneration)
                {
                    return;
                }
                mEnabled = false;
            }
            mCallback(this);
        }

        public void Dispose()
        {
            Stop();
            lock (mLock)
            {
                mDisposed = true;
            }
        }
    }
}
