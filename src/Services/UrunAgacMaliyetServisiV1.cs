/*
 * Checks for cancellation, logs one line with the company code for a product tree cost update, and
 * completes synchronously without further work.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuantumErpServisi.Services
{
    internal sealed class UrunAgacMaliyetServisiV1
    {
        private readonly Action<string> _log;

        internal UrunAgacMaliyetServisiV1(Action<string> log)
        {
            _log = log;
        }

        internal Task UrunAgaciMaliyetleriniGuncelleAsync(string sirketKodu, CancellationToken token)
        {
            // The method is not async, so a cancelled token throws straight to the caller rather
            // than producing a faulted task.
            token.ThrowIfCancellationRequested();
            _log?.Invoke($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [UrunAgaci] Çalıştı (placeholder). Sirket={sirketKodu}");
            return Task.CompletedTask;
        }
    }
}
