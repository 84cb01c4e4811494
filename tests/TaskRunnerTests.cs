/*
 * Tests TaskRunnerManager's scheduling with CountingRunner subclasses that count their runs, wait
 * RunTime and may throw. TimedRunner waits a 400 ms startup delay, then runs every 100 ms.
 * OnDemandRunner sets no interval and runs only when RunOnceAsync names it by its DisplayName. The
 * tests rely on wall-clock delays, so their checks leave margins around those timings.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Privobex.BuildMaster.Tests
{
    public class TaskRunnerTests
    {
        private abstract class CountingRunner : TaskRunner
        {
            /// <summary>
            /// Incremented with Interlocked and read with Volatile, because runs may happen on
            /// threads other than the test's.
            /// </summary>
            private int runs;
            public int Runs => Volatile.Read(ref this.runs);
            public object LastArguments { get; private set; }
            public bool Cancelled { get; private set; }
            public TimeSpan RunTime { get; set; }
            public bool Fail { get; set; }

            protected override async Task RunAsync(CancellationToken cancellationToken, object arguments)
            {
                // Counted before the delay, so a run that is cancelled or fails still counts.
                Interlocked.Increment(ref this.runs);
                this.LastArguments = arguments;
                try
                {
                    // A RunTime of zero, the default, completes at once; cancellation ends the
                    // wait with OperationCanceledException.
                    await Task.Delay(this.RunTime, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    this.Cancelled = true;
                    // Rethrown so the run ends as cancelled instead of going on to the Fail check.
                    throw;
                }
                if (this.Fail)
                    throw new InvalidOperationException("run failed");
            }
        }

        [DisplayName("Timed Runner")]
        private sealed class TimedRunner : CountingRunner
        {
            public override TimeSpan StartupDelay => TimeSpan.FromMilliseconds(400);
            public override TimeSpan? TimedInterval => TimeSpan.FromMilliseconds(100);
        }

        [DisplayName("On Demand Runner")]
        private sealed class OnDemandRunner : CountingRunner
        {
        }

        [Fact]
        public async Task RunnerWaitsForItsStartupDelayThenRunsEveryIntervalEvenWhenARunFails()
        {
            var runner = new TimedRunner { Fail = true };
            var manager = new TaskRunnerManager(runner);

            manager.StartDispatchers();
            await Task.Delay(150);
            // At 150 ms the 400 ms startup delay has not passed, yet a next run time is already
            // set.
            Assert.Equal(0, runner.Runs);
            Assert.NotNull(runner.GetStatus().NextRunTime);

            await Task.Delay(850);
            manager.StopDispatchers();
            // After about 1000 ms, a first run near 400 ms and then one every 100 ms gives about 7
            // runs. The range 2 to 8 allows for slow scheduling and shows that failing runs do not
            // stop the schedule.
            Assert.InRange(runner.Runs, 2, 8);
            Assert.NotNull(runner.GetStatus().LastRunTime);
        }

        [Fact]
        public async Task RunnerWithoutIntervalRunsOnlyOnDemandByDisplayName()
        {
            var runner = new OnDemandRunner();
            var manager = new TaskRunnerManager(new TimedRunner(), runner);

            manager.StartDispatchers();
            await Task.Delay(200);
            Assert.Equal(0, runner.Runs);

            // The name is given in lower case, so the lookup ignores case; 42 reaches the run as
            // its arguments.
            await manager.RunOnceAsync("on demand runner", 42);
            Assert.Equal(1, runner.Runs);
            Assert.Equal(42, runner.LastArguments);
            Assert.Same(runner, manager["On Demand Runner"]);
            Assert.Null(manager["No Such Runner"]);
            manager.StopDispatchers();
        }

        [Fact]
        public async Task StopDispatchersStopsEveryRunnerAndCancelsRunsInProgress()
        {
            var slow = new TimedRunner { RunTime = TimeSpan.FromSeconds(30) };
            var other = new TimedRunner();
            var manager = new TaskRunnerManager(slow, other);

            manager.StartDispatchers();
            await Task.Delay(600);
            // At 600 ms the slow runner began its first run after 400 ms and is still inside its
            // 30 s delay.
            Assert.Equal(1, slow.Runs);

            manager.StopDispatchers();
            // Checked right after StopDispatchers returns, so stopping must already have cancelled
            // the run and let it see the token.
            Assert.True(slow.Cancelled);
            int otherRuns = other.Runs;
            await Task.Delay(300);
            // No new runs over 300 ms, three intervals, shows the other runner's dispatcher
            // stopped too.
            Assert.Equal(otherRuns, other.Runs);
            Assert.Equal(1, slow.Runs);
        }
    }
}
