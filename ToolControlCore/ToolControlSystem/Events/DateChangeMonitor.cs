/*
 * Keeps one one-shot timer re-armed. Each tick compares today's date with the stored one and
 * publishes DateChangedEvent with the new date when they differ, then arms the timer again. Waits
 * never exceed an hour, so a date change caused by setting the clock is caught within about an
 * hour.
 */
using System;
using Common.Timers;
using Microsoft.Practices.Composite.Events;
using Microsoft.Practices.Composite.Presentation.Events;

namespace ToolControlSystem.Events
{
    /// <summary>
    /// Published when the local date changes; the payload is the new date.
    /// </summary>
    public class DateChangedEvent : CompositePresentationEvent<object>
    {
    }

    /// <summary>
    /// Publishes <see cref="DateChangedEvent"/> on the given aggregator shortly after each local
    /// midnight, until disposed.
    /// </summary>
    public class DateChangeMonitor : IDisposable
    {
        private const int cMaxWaitMilliseconds = 60 * 60 * 1000;
        private const int cMarginMilliseconds = 1000;
        private readonly IEventAggregator mEventAggregator;
        private readonly OneShotTimer mTimer;
        private DateTime mDate;

        public DateChangeMonitor(IEventAggregator eventAggregator)
        {
            mEventAggregator = eventAggregator;
            mDate = DateTime.Now.Date;
            mTimer = new OneShotTimer(OnTimer, cMaxWaitMilliseconds);
            Arm();
        }

        private void Arm()
        {
            // The wait is the time to the next midnight plus one second, clamped to between 1 s
            // and 1 h. At 23:30:00 it is 1,801,000 ms. At 20:00 it is capped at 3,600,000, and
            // that tick finds the same date and only re-arms.
            double untilMidnight = (mDate.AddDays(1) - DateTime.Now).TotalMilliseconds + cMarginMilliseconds;
            mTimer.Start((int)Math.Max(cMarginMilliseconds, Math.Min(untilMidnight, cMaxWaitMilliseconds)));
        }

        private void OnTimer()
        {
            DateTime today = DateTime.Now.Date;
            if (today != mDate)
            {
                mDate = today;
                mEventAggregator.GetEvent<DateChangedEvent>().Publish(today);
            }
            // If Start throws ObjectDisposedException after Dispose, the tick ends without
            // re-arming.
            try
            {
                Arm();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            mTimer.Dispose();
        }
    }
}
