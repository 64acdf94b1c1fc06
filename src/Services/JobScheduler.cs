/*
 * Throttles named background jobs so that each key starts at most once per interval and never
 * overlaps a run of itself. State is kept per trimmed key in a case-insensitive concurrent
 * dictionary. A zero-timeout semaphore skips a call while that key's job is still running, and
 * then the last start time decides whether the interval has passed. Failures other than
 * cancellation are logged and swallowed.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace QuantumErpServisi.Services
{
    internal sealed class JobScheduler
    {
        private sealed class JobState
        {
            internal DateTime LastStartedUtc;
            internal DateTime LastFinishedUtc;
            internal readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        }

        private readonly ConcurrentDictionary<string, JobState> _states =
            new ConcurrentDictionary<string, JobState>(StringComparer.OrdinalIgnoreCase);

        internal async Task TryRunAsync(
            string key,
            TimeSpan interval,
            Func<CancellationToken, Task> job,
            Action<string> log,
            CancellationToken token)
        {
            if (String.IsNullOrWhiteSpace(key) || job == null)
                return;

            var state = _states.GetOrAdd(key.Trim(), _ => new JobState());

            // A zero timeout returns at once if another call holds the gate, so a busy job is
            // skipped rather than queued.
            if (!await state.Gate.WaitAsync(0, token).ConfigureAwait(false))
                return;

            try
            {
                var now = DateTime.UtcNow;

                // The interval counts from the last start, not the finish: with 5 minutes and a
                // start at 10:00, a call at 10:03 returns early. A start time that was never set
                // lets the first call through.
                if (state.LastStartedUtc != default(DateTime) && (now - state.LastStartedUtc) < interval)
                    return;

                // The start is recorded before the job runs, so a failing job still waits the full
                // interval.
                state.LastStartedUtc = now;

                await job(token).ConfigureAwait(false);

                state.LastFinishedUtc = DateTime.UtcNow;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                log?.Invoke($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Job hata ({key}): {ex.Message}");
            }
            finally
            {
                // Runs on every path, including the early return above.
                try { state.Gate.Release(); } catch { }
            }
        }
    }
}
