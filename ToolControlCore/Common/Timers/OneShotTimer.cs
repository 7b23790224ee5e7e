/*
 * Behaves as AbstractTimer, adding a constructor whose parameterless callback is wrapped so that
 * the timer argument is dropped.
 */
using System;

namespace Common.Timers
{
    /// <summary>
    /// Calls back once per start.
    /// </summary>
    public class OneShotTimer : AbstractTimer
    {
        public OneShotTimer(Action<AbstractTimer> callback, int intervalMilliseconds)
            : base(callback, intervalMilliseconds)
        {
        }

        public OneShotTimer(Action callback, int intervalMilliseconds)
            : base(timer => callback(), intervalMilliseconds)
        {
        }
    }
}
