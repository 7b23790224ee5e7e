/*
 * Timing tests for OneShotTimer and Throttler: they use real delays, events and sleeps to check
 * that a one-shot timer fires once and is off in its own callback, that Stop and a second Start
 * cancel the earlier start, and that requests made while an action is pending or running collapse
 * into one further run.
 */
using System.Threading;
using Common.Timers;
using Xunit;

namespace BackEnd.Tests.Common
{
    public class TimerTests
    {
        [Fact]
        public void OneShotTimerFiresOnceAndIsDisabledInItsCallback()
        {
            int fired = 0;
            bool enabledInCallback = true;
            var done = new ManualResetEventSlim();
            // The callback records Enabled from inside itself before signalling the test.
            using (var timer = new OneShotTimer(t => { enabledInCallback = t.Enabled; Interlocked.Increment(ref fired); done.Set(); }, 50))
            {
                timer.Start();
                Assert.True(timer.Enabled);
                Assert.True(done.Wait(5000));
                // The extra wait gives a second firing time to show up in the count.
                Thread.Sleep(200);
                Assert.Equal(1, fired);
                Assert.False(enabledInCallback);
                Assert.False(timer.Enabled);
            }
        }

        [Fact]
        public void StoppedOrRestartedTimerDoesNotFireTheEarlierStart()
        {
            int fired = 0;
            using (var stopped = new OneShotTimer(() => Interlocked.Increment(ref fired), 100))
            using (var restarted = new OneShotTimer(() => Interlocked.Increment(ref fired), 100))
            {
                stopped.Start();
                stopped.Stop();
                restarted.Start();
                // The 5000 ms start replaces the 100 ms one; the 400 ms sleep passes the first due
                // time, so a firing would mean it was kept.
                restarted.Start(5000);
                Thread.Sleep(400);
                Assert.Equal(0, fired);
                Assert.True(restarted.Enabled);
            }
        }

        [Fact]
        public void ThrottlerRunsOnceForRequestsMadeBeforeItStarts()
        {
            int runs = 0;
            var release = new ManualResetEventSlim();
            using (var throttler = new Throttler(() => { Interlocked.Increment(ref runs); release.Wait(5000); }, 100))
            {
                for (int i = 0; i < 10; i++)
                {
                    throttler.RequestAction(false);
                }
                // The first run blocks on release, so the next requests arrive while it is
                // running.
                SpinWait.SpinUntil(() => Volatile.Read(ref runs) == 1, 5000);
                throttler.RequestAction(false);
                // Both requests made during the run give exactly one more run, for a total of two.
                throttler.RequestAction(false);
                release.Set();
                SpinWait.SpinUntil(() => Volatile.Read(ref runs) == 2, 5000);
                // The wait gives a third run time to happen if the requests were not merged.
                Thread.Sleep(400);
                Assert.Equal(2, runs);
            }
        }
    }
}
