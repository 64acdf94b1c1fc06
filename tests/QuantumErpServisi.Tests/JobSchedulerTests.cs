/*
 * xUnit tests that expect JobScheduler.TryRunAsync to skip a key while a run under it is in
 * progress, or while its interval since the last start has not passed. They also expect it to log
 * and swallow errors while still counting the failed run as a start, and to let
 * OperationCanceledException reach the caller without logging.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using QuantumErpServisi.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuantumErpServisi.Tests
{
    public class JobSchedulerTests
    {
        [Fact]
        public async Task RunsOncePerIntervalFromLastStart_AndSkipsWhileRunning()
        {
            var scheduler = new JobScheduler();
            int runs = 0;
            var gate = new TaskCompletionSource<bool>();
            Func<CancellationToken, Task> job = _ => { runs++; return Task.CompletedTask; };

            var first = scheduler.TryRunAsync("Is", TimeSpan.Zero, async _ => { runs++; await gate.Task; }, null, CancellationToken.None);
            // " is" differs from "Is" only in case and a leading space, yet runs must stay 1, so
            // it counts as the running job and is skipped.
            await scheduler.TryRunAsync(" is", TimeSpan.Zero, job, null, CancellationToken.None);
            gate.SetResult(true);
            await first;
            Assert.Equal(1, runs);

            // The last start was just now, so a one-hour interval skips this call, while a zero
            // interval lets the next one run, taking runs to 2.
            await scheduler.TryRunAsync("Is", TimeSpan.FromHours(1), job, null, CancellationToken.None);
            Assert.Equal(1, runs);
            await scheduler.TryRunAsync("Is", TimeSpan.Zero, job, null, CancellationToken.None);
            Assert.Equal(2, runs);
        }

        [Fact]
        public async Task LogsAndSwallowsErrors_ButRethrowsCancellation()
        {
            var scheduler = new JobScheduler();
            string logged = null;
            await scheduler.TryRunAsync("Hata", TimeSpan.FromHours(1), _ => throw new InvalidOperationException("bozuk"), s => logged = s, CancellationToken.None);
            Assert.EndsWith("Job hata (Hata): bozuk", logged);

            int runs = 0;
            await scheduler.TryRunAsync("Hata", TimeSpan.FromHours(1), _ => { runs++; return Task.CompletedTask; }, null, CancellationToken.None);
            Assert.Equal(0, runs);

            logged = null;
            await Assert.ThrowsAsync<OperationCanceledException>(() => scheduler.TryRunAsync(
                "Iptal", TimeSpan.Zero, _ => throw new OperationCanceledException(), s => logged = s, CancellationToken.None));
            Assert.Null(logged);
        }
    }
}
