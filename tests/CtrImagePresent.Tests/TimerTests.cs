/*
 * Checks that a second start before a DelayTimer's delay runs out postpones its single callback.
 * The callback must fire once, at least 190 ms after that second start, and leave the timer
 * stopped.
 */
using System.Diagnostics;
using System.Threading;
using iDetector;
using Xunit;

namespace CtrImagePresent.Tests
{
    public class TimerTests
    {
        [Fact]
        public void DelayTimerFiresOnceAfterItsLastStart()
        {
            int fired = 0;
            long firedAt = 0;
            ManualResetEventSlim firedEvent = new ManualResetEventSlim();
            Stopwatch watch = Stopwatch.StartNew();
            DelayTimer timer = new DelayTimer(200, () =>
            {
                firedAt = watch.ElapsedMilliseconds;
                Interlocked.Increment(ref fired);
                firedEvent.Set();
            });
            timer.Start();
            Thread.Sleep(100);
            long lastStart = watch.ElapsedMilliseconds;
            timer.Start();
            Assert.True(firedEvent.Wait(10000));
            // Waiting another 400 ms means a second firing from the first start would also be
            // counted.
            Thread.Sleep(400);
            Assert.Equal(1, fired);
            // This allows 10 ms below the 200 ms delay.
            Assert.True(firedAt >= lastStart + 190, $"fired {firedAt - lastStart} ms after the last start");
            Assert.True(timer.IsTimerStoped);
            timer.Close();
        }
    }
}
