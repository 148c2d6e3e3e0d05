/*
 * Schedules fifty actions on one TaskRunner. It checks that they run one at a time, in scheduling
 * order and inside the runner's execution context. It also checks that a throwing action both
 * faults its task and reaches the fault handler given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DGWStatusAgent.Tests
{
    public class TaskRunnerTests
    {
        [Fact]
        public async Task RunsScheduledWorkSeriallyInOrderAndReportsFaults()
        {
            Exception reported = null;
            var runner = new TaskRunner("test", ex => reported = ex);
            var order = new List<int>();
            int running = 0, overlap = 0;
            var tasks = new List<Task>();
            for (int i = 0; i < 50; i++)
            {
                int n = i;
                tasks.Add(runner.Schedule(() =>
                {
                    // running counts the actions in progress; a value above one on entry means two
                    // actions overlapped, which the assertion after WhenAll rules out.
                    if (Interlocked.Increment(ref running) > 1) overlap++;
                    Assert.True(runner.IsInExecutionContext);
                    order.Add(n);
                    Thread.Sleep(1);
                    Interlocked.Decrement(ref running);
                }));
            }
            await Task.WhenAll(tasks);
            Assert.Equal(0, overlap);
            Assert.Equal(50, order.Count);
            for (int i = 0; i < 50; i++) Assert.Equal(i, order[i]);
            Assert.False(runner.IsInExecutionContext);

            var boom = new InvalidOperationException("boom");
            var faulted = runner.Schedule(() => { throw boom; });
            Assert.Same(boom, await Assert.ThrowsAsync<InvalidOperationException>(() => faulted));
            // The handler may be called after the faulted task completes, so the check waits up to
            // two seconds for it.
            SpinWait.SpinUntil(() => reported != null, 2000);
            Assert.Same(boom, reported);
        }
    }
}
