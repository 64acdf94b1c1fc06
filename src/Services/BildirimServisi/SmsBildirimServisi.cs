/*
 * Sends collection-receipt SMS notifications for one company in a single batch. A run checks that
 * the SMS service is configured, then loads the receipts not yet notified. For each one it builds
 * a message per detail row with the customer's remaining balance, sends everything through
 * NetgsmSmsService, and marks the receipts notified only when the send succeeds. One database
 * context is used from loading through saving, so the flags set on the loaded receipts are what
 * SaveChangesAsync persists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ErpEntityLibrary;
using QuantumErpServisi.Models;

namespace QuantumErpServisi.Services.BildirimServisi
{
    internal sealed class SmsBildirimServisi
    {
        private readonly Action<string> _log;

        internal SmsBildirimServisi(Action<string> log) { _log = log; }

        /// <summary>
        /// Returns true when any parameter row has SmsEntegrasyonTuru equal to 1; any exception
        /// yields false instead of propagating.
        /// </summary>
        internal bool NetGsmControl()
        {
            try
            {
                using (var context = new Erp_EntitiyEntities())
                {
                    return context.TopluMesajParametreleri.Any(x => x.SmsEntegrasyonTuru == 1);
                }
            }
            catch
            {
                return false;
            }
        }

        internal async Task TopluSmsGonderAsync(string sirketKodu, CancellationToken token)
        {
            // A blank company code ends the run silently, without logging.
            if (string.IsNullOrWhiteSpace(sirketKodu))
                return;

            var netgsm = new NetgsmSmsService(_log, sirketKodu);
            // An unconfigured service stops the run after logging, before any database access.
            if (!netgsm.IsConfigured)
            {
                _log?.Invoke($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [SMS] Parametre yok. Sirket={sirketKodu}");
                return;
            }

            try
            {
                using (var context = new Erp_EntitiyEntities())
                {
                    // A cancellation here or inside the loop throws OperationCanceledException.
                    // The outer catch logs it as an error and does not rethrow it.
                    token.ThrowIfCancellationRequested();

                    // Null and false both count as not yet notified. These entities stay tracked
                    // by the context so their flags can be saved later.
                    var bildirilmemisFisler = context.ST_TABLO_TAHSILATFIS
                        .Where(x => x.SIRKETKODU == sirketKodu && (x.SMSBILDIRILDI == null || x.SMSBILDIRILDI == false))
                        .ToList();

                    // smsListesi holds one message per detail row. tahsilatListesi holds the
                    // receipts whose details were all turned into messages; only those get
                    // flagged.
                    var smsListesi = new List<SmsMessage>();
                    var tahsilatListesi = new List<ST_TABLO_TAHSILATFIS>();

                    _log?.Invoke($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [SMS] Bildirilmemiş fiş sayısı: {bildirilmemisFisler.Count} (Sirket={sirketKodu})");

                    // Sirket irtibat telefonu
                    var sirketTel = context.Sirketler
                        .Where(x => x.SirketKodu == sirketKodu)
                        .Select(x => x.Tel)
                        .FirstOrDefault();

                    foreach (var fis in bildirilmemisFisler)
                    {
                        token.ThrowIfCancellationRequested();

                        // A failure while handling one receipt is logged with its FISNO and
                        // skipped. That receipt stays unflagged and is picked up again on the next
                        // run.
                        try
                        {
                            // Cari bilgisi
                            var cariBilgi = context.Cariler
                                .Where(x => x.Kodu == fis.CARIKOD && x.SirketKodu == sirketKodu)
                                .Select(x => new { x.CepTel, x.Adi, x.Kodu, x.CariId, x.Ilgili })
                                .FirstOrDefault();

                            // Customers without a mobile number are skipped, and their receipts
                            // remain unflagged.
                            if (cariBilgi == null || string.IsNullOrWhiteSpace(cariBilgi.CepTel))
                                continue;

                            // The nullable casts make Sum over an empty movement set return null,
                            // which ?? turns into 0, instead of throwing.
                            int cariId = cariBilgi.CariId;

                            // Bakiye hesaplama
                            decimal toplamBorc = context.CariHareketleri
                                .Where(x => x.CariId == cariId && x.SirketKodu == sirketKodu)
                                .Sum(x => (decimal?)x.Borc) ?? 0;
                            decimal toplamAlacak = context.CariHareketleri
                                .Where(x => x.CariId == cariId && x.SirketKodu == sirketKodu)
                                .Sum(x => (decimal?)x.Alacak) ?? 0;

                            decimal kalanBakiye = toplamBorc - toplamAlacak;
                            // Balance is debits minus credits minus this receipt's total. For
                            // example, 1000 debit, 300 credit and a TOPLAM of 200 give 500.
                            kalanBakiye -= fis.TOPLAM ?? 0;

                            // Tahsilat detayları
                            var detaylar = context.ST_TABLO_TAHSILATDETAY
                                .Where(x => x.FISID == fis.ID)
                                .ToList();

                            // Detaylar yoksa veya null ise atla
                            if (detaylar == null || detaylar.Count == 0)
                                continue;

                            // Each detail row produces its own SMS to the same number, and every
                            // one shows the same balance. A receipt with 100 cash and 50 card
                            // sends two messages.
                            foreach (var detay in detaylar)
                            {
                                string tur = detay.TUR;
                                decimal tutar = detay.TUTAR ?? 0;

                                // A non-blank Ilgili is cut to its first 20 characters; otherwise
                                // Adi is used.
                                string adSoyad = !string.IsNullOrWhiteSpace(cariBilgi.Ilgili)
                                    ? (cariBilgi.Ilgili.Length > 20 ? cariBilgi.Ilgili.Substring(0, 20) : cariBilgi.Ilgili)
                                    : cariBilgi.Adi;

                                // A receipt without TARIH is reported with the current time.
                                var islemTarihi = fis.TARIH ?? DateTime.Now;

                                string mesaj = $"SYN {adSoyad}, {islemTarihi:dd.MM.yyyy HH:mm:ss} tarihinde {tutar:N2} TL tutarında {tur} tahsilat alındı. " +
                                               $"Kalan bakiye: {kalanBakiye:N2} TL.";

                                // A phone value of "0" is treated the same as having no phone.
                                if (!string.IsNullOrWhiteSpace(sirketTel) && sirketTel != "0")
                                {
                                    mesaj += $" (İrtibat: {sirketTel})";
                                }

                                smsListesi.Add(new SmsMessage { msg = mesaj, no = cariBilgi.CepTel });
                            }

                            tahsilatListesi.Add(fis);
                        }
                        catch (Exception ex)
                        {
                            _log?.Invoke($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [SMS] Fiş işlenirken hata (FisNo: {fis.FISNO}): {ex.Message}");
                        }
                    }

                    // When there are no messages, the run returns without saving, so nothing is
                    // flagged.
                    if (!smsListesi.Any())
                    {
                        _log?.Invoke($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [SMS] Bildirilecek uygun fiş yok. Sirket={sirketKodu}");
                        return;
                    }

                    // Gönder
                    var response = await netgsm.SmsGonderAsync(smsListesi, token).ConfigureAwait(false);

                    if (response.Success)
                    {
                        _log?.Invoke($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [SMS] Başarılı. Toplam {smsListesi.Count} SMS (Sirket={sirketKodu})");

                        // İşaretle
                        foreach (var fis in tahsilatListesi)
                        {
                            fis.SMSBILDIRILDI = true;
                            fis.SMSGONDERMEZAMANI = DateTime.Now;
                        }

                        // Saving happens only after a successful send. If this save fails, the
                        // outer catch logs it and the receipts stay unflagged.
                        await context.SaveChangesAsync(token).ConfigureAwait(false);
                    }
                    else
                    {
                        // On failure nothing is marked, so every receipt in this batch is retried
                        // next run.
                        _log?.Invoke($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [SMS] Başarısız: {response.ResponseMessage} (Sirket={sirketKodu})");
                    }
                }
            }
            catch (Exception ex)
            {
                _log?.Invoke($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [SMS] Hata: {ex.Message} (Sirket={sirketKodu})");
            }
        }
    }
}
