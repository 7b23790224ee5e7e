/*
 * A OneShotTimer marks a pending run: while it is enabled a request adds nothing, while the action
 * runs a flag records requests, and after the run that flag restarts the timer. mLock guards the
 * timer reference and both flags, but the action itself runs outside the lock. Dispose sets the
 * timer to null, which turns later requests and timer callbacks into no-ops.
 */
using System;

namespace Common.Timers
{
    /// <summary>
    /// Runs an action on a background thread shortly after it is requested, coalescing requests:
    /// any number of requests before the run starts give one run, and requests made while it runs
    /// give one more run after it.
    /// </summary>
    public class Throttler : IDisposable
    {
        private readonly object mLock = new object();
        private readonly Action mAction;
        private readonly int mDelayMilliseconds;
        private OneShotTimer mTimer;
        private bool mRunning;
        private bool mRequestedWhileRunning;

        public Throttler(Action action, int delayMilliseconds)
        {
            mAction = action ?? throw new ArgumentNullException(nameof(action));
            mDelayMilliseconds = delayMilliseconds;
            mTimer = new OneShotTimer(OnTimerElapsed, delayMilliseconds);
        }

        public void RequestAction(bool immediately)
        {
            lock (mLock)
            {
                if (mTimer == null)
                {
                    return;
                }
                if (mRunning)
                {
                    mRequestedWhileRunning = true;
                }
                else if (!mTimer.Enabled)
                {
                    // The immediately flag only shortens a wait that starts here; it cannot speed
                    // up a wait already under way.
                    mTimer.Start(immediately ? 0 : mDelayMilliseconds);
                }
            }
        }

        private void OnTimerElapsed()
        {
            lock (mLock)
            {
                if (mTimer == null)
                {
                    return;
                }
                mRunning = true;
            }
            try
            {
                // Exceptions are caught and logged, so a failing action does not stop later runs.
                mAction();
            }
            catch (Exception e)
            {
                Log.Write(e);
            }
            finally
            {
                lock (mLock)
                {
                    mRunning = false;
                    // A rerun for requests made during the action always waits the full delay,
                    // even when those requests asked for an immediate run.
                    if (mRequestedWhileRunning && mTimer != null)
                    {
                        mRequestedWhileRunning = false;
                        mTimer.Start(mDelayMilliseconds);
                    }
                }
            }
        }

        public void Dispose()
        {
            lock (mLock)
            {
                mTimer?.Dispose();
                mTimer = null;
            }
        }
    }
}
