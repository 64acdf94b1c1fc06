/*
 * Keeps a background loop, started in OnStart, that every five seconds hands each job the service
 * name selects to JobScheduler.TryRunAsync, with its interval and a delegate that runs the job for
 * each company code in Sirketler in turn. Job tasks share the cancellation token and one log file.
 * OnStop cancels the token and waits for the loop, which waits for the job tasks it started.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using ErpEntityLibrary;
using QuantumErpServisi.Services;
using QuantumErpServisi.Services.BildirimServisi;

namespace QuantumErpServisi
{
    /// <summary>
    /// Runs the jobs its service name selects for every company, on a timer, until stopped.
    /// "..._All" selects every job, "..._Sms", "..._OzelHesap" or "..._UrunAgaci" one.
    /// </summary>
    internal sealed class Service1 : ServiceBase
    {
        private static readonly TimeSpan SmsAraligi = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan OzelHesapAraligi = TimeSpan.FromMinutes(30);
        private static readonly TimeSpan UrunAgaciAraligi = TimeSpan.FromMinutes(60);
        private static readonly TimeSpan DonguAraligi = TimeSpan.FromSeconds(5);

        private readonly JobScheduler _scheduler = new JobScheduler();
        /// <summary>
        /// Jobs run on several thread-pool tasks at once, and all of them append to the same file.
        /// </summary>
        private readonly object _logKilidi = new object();
        private readonly string _logDosyasi;
        private CancellationTokenSource _cts;
        private Task _dongu;

        internal Service1(string serviceName)
        {
            ServiceName = serviceName;
            // For a service named Erp_Sms, the log is Erp_Sms.log in the folder of this assembly.
            _logDosyasi = Path.Combine(Path.GetDirectoryName(typeof(Service1).Assembly.Location), serviceName + ".log");
        }

        protected override void OnStart(string[] args)
        {
            Log($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Servis başladı: {ServiceName}");
            _cts = new CancellationTokenSource();
            _dongu = Task.Run(() => DonguAsync(_cts.Token));
        }

        protected override void OnStop()
        {
            _cts.Cancel();
            try { _dongu.Wait(); } catch (AggregateException) { }
            Log($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Servis durdu: {ServiceName}");
        }

        private async Task DonguAsync(CancellationToken token)
        {
            // This is a case-insensitive suffix match: Erp_All keeps all three jobs and Erp_sms
            // keeps only Sms. A name matching no suffix leaves the list empty, so the loop just
            // waits.
            var isler = Isler().Where(i => ServiceName.EndsWith("_All", StringComparison.OrdinalIgnoreCase)
                || ServiceName.EndsWith("_" + i.Key, StringComparison.OrdinalIgnoreCase)).ToList();
            var calisanlar = new List<Task>();
            try
            {
                while (true)
                {
                    // Dropping finished tasks keeps the list from growing by one task per job on
                    // every pass.
                    calisanlar.RemoveAll(t => t.IsCompleted);
                    foreach (var (key, aralik, gorev) in isler)
                        calisanlar.Add(Task.Run(() => _scheduler.TryRunAsync(key, aralik, t => SirketlerIcinAsync(gorev, t), Log, token)));
                    await Task.Delay(DonguAraligi, token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
            // Waits for the jobs still running, so OnStop's Wait returns only after them. Their
            // cancellations are dropped, and other faults reach OnStop as an AggregateException.
            try { await Task.WhenAll(calisanlar).ConfigureAwait(false); } catch (OperationCanceledException) { }
        }

        private IEnumerable<(string Key, TimeSpan Aralik, Func<string, CancellationToken, Task> Gorev)> Isler()
        {
            // Isler is enumerated once, so this SmsBildirimServisi and the DetayliLog setting
            // serve every run. The setting is false when missing or not a boolean.
            var sms = new SmsBildirimServisi(Log);
            bool detayliLog = bool.TryParse(ConfigurationManager.AppSettings["DetayliLog"], out var d) && d;
            yield return ("Sms", SmsAraligi, async (sirketKodu, token) =>
            {
                if (sms.NetGsmControl())
                    await sms.TopluSmsGonderAsync(sirketKodu, token).ConfigureAwait(false);
            });
            yield return ("OzelHesap", OzelHesapAraligi, (sirketKodu, token) =>
                new OzelHesapServisi(sirketKodu, Log).OzelHesapKapatHizliSetBazliAsync(0, detayliLog, token));
            yield return ("UrunAgaci", UrunAgaciAraligi, (sirketKodu, token) =>
                new UrunAgacMaliyetServisiV1(Log).UrunAgaciMaliyetleriniGuncelleAsync(sirketKodu, token));
        }

        private static async Task SirketlerIcinAsync(Func<string, CancellationToken, Task> gorev, CancellationToken token)
        {
            List<string> sirketKodlari;
            using (var context = new Erp_EntitiyEntities())
                sirketKodlari = context.Sirketler.Select(s => s.SirketKodu).ToList();
            foreach (var sirketKodu in sirketKodlari)
            {
                token.ThrowIfCancellationRequested();
                await gorev(sirketKodu, token).ConfigureAwait(false);
            }
        }

        private void Log(string satir)
        {
            lock (_logKilidi)
                File.AppendAllText(_logDosyasi, satir + Environment.NewLine);
        }
    }
}
