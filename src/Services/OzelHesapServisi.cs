/*
 * Recomputes the open (unpaid) amounts on a company's account movements so they match each
 * account's balance. The single method first fills in null open amounts and due dates with plain
 * SQL updates. It then reads per-account balance and open-amount totals through Entity Framework.
 * For each account whose totals disagree, it zeroes the account's open amounts and reassigns the
 * balance to its newest movements on the balance side, using a windowed running sum. The company
 * code given to the constructor scopes every per-account query and update.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Data.SqlClient;
using ErpEntityLibrary;
using Kutuphanem;

namespace QuantumErpServisi.Services
{
    /// <summary>
    /// Windows Service tarafında özel hesabı kapatır: cari hareketlerin açık tutarlarını
    /// cari bakiyesine göre yeniden dağıtır.
    /// </summary>
    internal sealed class OzelHesapServisi
    {
        /// <summary>
        /// Optional sink for progress lines; every call goes through ?. so a null delegate simply
        /// turns logging off.
        /// </summary>
        private readonly Action<string> _log;
        private readonly string _sirketKodu;

        internal OzelHesapServisi(string sirketKodu, Action<string> log)
        {
            // A null company code becomes an empty string, and the trimmed value filters every
            // per-account query and update below.
            _sirketKodu = (sirketKodu ?? string.Empty).Trim();
            _log = log;
        }

        /// <summary>
        /// Cari bazında bakiye ve açık tutar toplamlarını okur; tutarsız olan carilerde açık tutarları
        /// sıfırlayıp birikmeli SUM (window function) ile en yeni hareketten başlayarak yeniden dağıtır.
        /// </summary>
        internal async Task OzelHesapKapatHizliSetBazliAsync(int cariId, bool detayliLog, CancellationToken token)
        {
            // Cancellation is checked here and once per account, never between an account's reset
            // and its redistribution.
            token.ThrowIfCancellationRequested();
            _log?.Invoke($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [OzelHesap] Başladı. Sirket={_sirketKodu}");

            // These three updates have no company or account filter, so they touch every row in
            // the table; they run first so the sums below never meet null open amounts.
            sqlsorgularım.sqlkomutcalistir("Update [CariHareketleri] Set AcikTutar=Tutar where AcikTutar is null ");
            sqlsorgularım.sqlkomutcalistir("Update [CariHareketleri] Set Vade=Tarih where Vade is null ");
            sqlsorgularım.sqlkomutcalistir("Update [CariHareketleri] Set AcikTutarOzelHesap=AcikTutar where AcikTutarOzelHesap is null ");

            using (var context = new Erp_EntitiyEntities())
            {
                // The query below only reads, so tracking, proxies and change detection are
                // switched off.
                context.Configuration.LazyLoadingEnabled = false;
                context.Configuration.ProxyCreationEnabled = false;
                context.Configuration.AutoDetectChangesEnabled = false;
                context.Database.CommandTimeout = 180;

                // Cari bazında bakiye ve açık tutar toplamları (SUM / COALESCE).
                var kpi = context.Cariler.AsNoTracking()
                    .Where(cari => cari.SirketKodu == _sirketKodu && (cariId <= 0 || cari.CariId == cariId))
                    .Join(
                        context.CariHareketleri.AsNoTracking()
                            .Where(h => h.SirketKodu == _sirketKodu && (cariId <= 0 || h.CariId == cariId))
                            .GroupBy(h => h.CariId),
                        cari => cari.CariId,
                        hareket => hareket.Key,
                        (cari, hareket) => new
                        {
                            CariId = cari.CariId,
                            Adi = cari.Adi,
                            Bakiye = hareket.Sum(h => (decimal?)(h.Borc - h.Alacak)),
                            ToplamAcikTutar = hareket.Sum(h => (decimal?)h.AcikTutar) ?? 0,
                            ToplamAcikBorc = hareket.Where(h => h.Borc > 0).Sum(h => (decimal?)h.AcikTutar) ?? 0,
                            ToplamAcikAlacak = hareket.Where(h => h.Alacak > 0).Sum(h => (decimal?)h.AcikTutar) ?? 0
                        })
                    .ToList();

                // Because the join is inner, kpi holds only accounts with at least one movement; a
                // cariId of zero or less selects every account of the company.
                foreach (var cari in kpi)
                {
                    token.ThrowIfCancellationRequested();
                    var bakiye = cari.Bakiye ?? 0;
                    var bakiyeMutlak = Math.Abs(bakiye);
                    var toplamAcikTutar = cari.ToplamAcikTutar;
                    var isAlacakli = bakiye < 0;
                    // An account is redone when its absolute balance differs from all open
                    // amounts, when open amounts sit on the side opposite the balance, or when
                    // open debit minus open credit differs from the balance. Example: balance 100
                    // with open debit 150 and open credit 50 totals 200, so it is redone; balance
                    // 100 with open debit 100 alone is skipped.
                    var fark = (bakiyeMutlak != toplamAcikTutar) || ((bakiye > 0 && cari.ToplamAcikAlacak > 0) || (bakiye < 0 && cari.ToplamAcikBorc > 0)) || bakiye != cari.ToplamAcikBorc - cari.ToplamAcikAlacak;
                    if (!fark) continue;

                    if (detayliLog)
                        _log?.Invoke($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [OzelHesap] Kapatılıyor: {cari.Adi} (CariId={cari.CariId})");

                    // 1. AcikTutar'ı sıfırla
                    var resetCmd = new SqlCommand("Update [CariHareketleri] Set AcikTutar=0 where CariId=@CariId and SirketKodu=@SirketKodu");
                    resetCmd.Parameters.Add("CariId", System.Data.SqlDbType.Int).Value = cari.CariId;
                    resetCmd.Parameters.Add("SirketKodu", System.Data.SqlDbType.NVarChar, 50).Value = _sirketKodu;
                    // Every movement of the account is zeroed first, so rows on the side the CTE
                    // ignores end with an open amount of 0.
                    sqlsorgularım.sqlkomutcalistir_komut_nesne(resetCmd, true);

                    // Running totals go from newest to oldest by Tarih then ID. A row gets 0 once
                    // newer rows already cover the balance, its full amount while the total stays
                    // within the balance, and the remainder at the crossing row. Example: balance
                    // 250 with debits 100, 100, 100 newest first gives running totals 100, 200,
                    // 300 and open amounts 100, 100, 50.
                    var updateCmd = new SqlCommand()
                    {
                        CommandText = @"
;
;WITH hareket AS (
    SELECT
        ID,
        Tutar = CASE WHEN @IsAlacakli = 1 THEN Alacak ELSE Borc END,
        RunningTotal = SUM(CASE WHEN @IsAlacakli = 1 THEN Alacak ELSE Borc END)
                    OVER (ORDER BY Tarih DESC, ID DESC ROWS UNBOUNDED PRECEDING)
    FROM CariHareketleri
    WHERE CariId = @CariId
    AND SirketKodu = @SirketKodu
    AND ((@IsAlacakli = 1 AND Alacak > 0) OR (@IsAlacakli = 0 AND Borc > 0))
),
acik AS (
    SELECT
        ID,
        YeniAcikTutar = CASE
            WHEN @Bakiye = 0 THEN 0
            WHEN RunningTotal - Tutar >= @Bakiye THEN 0
            WHEN RunningTotal <= @Bakiye THEN Tutar
            ELSE @Bakiye - (RunningTotal - Tutar)
        END
    FROM hareket
)
UPDATE ch
SET AcikTutar = acik.YeniAcikTutar
FROM CariHareketleri ch
JOIN acik ON ch.ID = acik.ID;
"
                    };

                    updateCmd.Parameters.Add("CariId", System.Data.SqlDbType.Int).Value = cari.CariId;
                    updateCmd.Parameters.Add("SirketKodu", System.Data.SqlDbType.NVarChar, 50).Value = _sirketKodu;
                    // The absolute balance is passed so the same arithmetic serves both sides; a
                    // negative balance selects the credit column through IsAlacakli.
                    updateCmd.Parameters.Add("Bakiye", System.Data.SqlDbType.Decimal).Value = bakiyeMutlak;
                    updateCmd.Parameters.Add("IsAlacakli", System.Data.SqlDbType.Bit).Value = isAlacakli;
                    sqlsorgularım.sqlkomutcalistir_komut_nesne(updateCmd, true);
                    if (detayliLog)
                        _log?.Invoke($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [OzelHesap] Tamamlandı: {cari.Adi} (CariId={cari.CariId})");
                }
            }

            _log?.Invoke($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [OzelHesap] Bitti. Sirket={_sirketKodu}");
            // Every query above runs synchronously; this await only lets the method keep its async
            // signature.
            await Task.CompletedTask;

        }
    }
}
