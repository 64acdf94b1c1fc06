/*
 * Tests sending receipt SMS texts for one company through the provider, using a database and the
 * outbox file named by NETGSM_OUTBOX. xUnit builds a fresh instance for each test, so the
 * constructor wipes and reseeds the data every time. CalistirAsync can store provider parameters
 * with a given password and then runs the batch send. The tests check the SmsLogs row, the outbox
 * lines for its job id and the sent flags on every receipt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ErpEntityLibrary;
using QuantumErpServisi.Services.BildirimServisi;
using Xunit;

namespace QuantumErpServisi.Tests
{
    public class SmsBildirimTests
    {
        private const string Sirket = "SMSTEST";
        private readonly List<string> _log = new List<string>();
        private readonly ST_TABLO_TAHSILATFIS _fis, _telefonsuzFis, _detaysizFis, _digerSirketFisi;

        // A customer with a mobile number and a receipt paid in cash and by card, a customer with no
        // mobile number, a receipt with no details, and another company's receipt for the same
        // account code.
        public SmsBildirimTests()
        {
            // The parameter and receipt tables are emptied whole rather than by company, because
            // the parameter row carries no company code and Isaretler lists every receipt,
            // including the other company's.
            Db.Query("DELETE FROM TopluMesajParametreleri; DELETE FROM ST_TABLO_TAHSILATDETAY; DELETE FROM ST_TABLO_TAHSILATFIS; " +
                     "DELETE FROM SmsLogs WHERE SirketKodu = @p0; DELETE FROM CariHareketleri WHERE SirketKodu = @p0; " +
                     "DELETE FROM Cariler WHERE SirketKodu = @p0; DELETE FROM Sirketler WHERE SirketKodu = @p0", Sirket);
            using (var db = new Erp_EntitiyEntities())
            {
                db.Sirketler.Add(new Sirketler { SirketKodu = Sirket, Tel = "02125550000" });
                var cari = db.Cariler.Add(new Cariler { SirketKodu = Sirket, Kodu = "C1", Adi = "Yılmaz Ticaret", Ilgili = "Ayşe Yılmaz", CepTel = "5301112233" });
                db.Cariler.Add(new Cariler { SirketKodu = Sirket, Kodu = "C2", Adi = "Telefonsuz" });
                _fis = db.ST_TABLO_TAHSILATFIS.Add(new ST_TABLO_TAHSILATFIS { SIRKETKODU = Sirket, FISNO = "F1", CARIKOD = "C1", TARIH = new DateTime(2026, 3, 6, 10, 30, 0), TOPLAM = 150 });
                _telefonsuzFis = db.ST_TABLO_TAHSILATFIS.Add(new ST_TABLO_TAHSILATFIS { SIRKETKODU = Sirket, FISNO = "F2", CARIKOD = "C2", TOPLAM = 10, SMSBILDIRILDI = false });
                _detaysizFis = db.ST_TABLO_TAHSILATFIS.Add(new ST_TABLO_TAHSILATFIS { SIRKETKODU = Sirket, FISNO = "F3", CARIKOD = "C1", TOPLAM = 5 });
                _digerSirketFisi = db.ST_TABLO_TAHSILATFIS.Add(new ST_TABLO_TAHSILATFIS { SIRKETKODU = "DIGER", FISNO = "F4", CARIKOD = "C1", TOPLAM = 20 });
                // Saved before the details are added so the receipts have their generated IDs for
                // FISID.
                db.SaveChanges();
                db.ST_TABLO_TAHSILATDETAY.Add(new ST_TABLO_TAHSILATDETAY { FISID = _fis.ID, TUR = "Nakit", TUTAR = 100 });
                db.ST_TABLO_TAHSILATDETAY.Add(new ST_TABLO_TAHSILATDETAY { FISID = _fis.ID, TUR = "Kredi Kartı", TUTAR = 50 });
                db.ST_TABLO_TAHSILATDETAY.Add(new ST_TABLO_TAHSILATDETAY { FISID = _telefonsuzFis.ID, TUR = "Nakit", TUTAR = 10 });
                db.ST_TABLO_TAHSILATDETAY.Add(new ST_TABLO_TAHSILATDETAY { FISID = _digerSirketFisi.ID, TUR = "Nakit", TUTAR = 20 });
                db.SaveChanges();
                // These rows give C1 a debit of 700 and a credit of 200. The remaining balance of
                // 350 expected in the texts is this 500 less the 150 receipt.
                Db.Query("INSERT INTO CariHareketleri (CariId, SirketKodu, Tarih, Tutar, Borc, Alacak) VALUES (@p0, @p1, @p2, 700, 700, 0), (@p0, @p1, @p2, 200, 0, 200)",
                    cari.CariId, Sirket, new DateTime(2026, 3, 1));
            }
        }

        /// <summary>
        /// A null password skips the parameter row, which is the no-parameters case. Otherwise the
        /// password decides whether the provider accepts the batch.
        /// </summary>
        private async Task<SmsBildirimServisi> CalistirAsync(string parola)
        {
            if (parola != null)
                using (var db = new Erp_EntitiyEntities())
                {
                    db.TopluMesajParametreleri.Add(new TopluMesajParametreleri { SmsEntegrasyonTuru = 1, SmsMutluCellUserName = "erp-user", SmsMutluCellParola = parola, SmsOrganizatorBaslik = "FIRMA" });
                    db.SaveChanges();
                }
            var sms = new SmsBildirimServisi(_log.Add);
            await sms.TopluSmsGonderAsync(Sirket, CancellationToken.None);
            return sms;
        }

        /// <summary>
        /// Rows come back by ID, and the tests index them 0 to 3 as F1, F2, F3 and F4, in the order
        /// the constructor added them.
        /// </summary>
        private static List<object[]> Isaretler() => Db.Query("SELECT ID, SMSBILDIRILDI, SMSGONDERMEZAMANI FROM ST_TABLO_TAHSILATFIS ORDER BY ID");

        private static List<object[]> Loglar() => Db.Query("SELECT Success, Message, RecipientNumbers, ResponseContent FROM SmsLogs WHERE SirketKodu = @p0", Sirket);

        [Fact]
        public async Task SendsOneBatch_LogsIt_AndMarksOnlyTheReceiptThatProducedTexts()
        {
            var sms = await CalistirAsync("erp-pass");
            Assert.True(sms.NetGsmControl());

            var log = Assert.Single(Loglar());
            Assert.Equal(true, log[0]);
            // Recipients are comma-joined, one per text. F1's cash and card details make two texts
            // to the same number.
            Assert.Equal("5301112233,5301112233", log[2]);
            // The job id from the provider's JSON response picks this batch's lines from the
            // tab-separated outbox, whose fields are job id, number and text.
            var jobId = Regex.Match((string)log[3], "\"jobid\":\"(\\d+)\"").Groups[1].Value;
            var texts = File.ReadAllLines(Environment.GetEnvironmentVariable("NETGSM_OUTBOX"))
                .Select(l => l.Split('\t')).Where(l => l[0] == jobId).ToList();
            Assert.Equal(2, texts.Count);
            Assert.All(texts, t => Assert.Equal("5301112233", t[1]));
            Assert.All(texts, t => Assert.Contains($"Kalan bakiye: {350m:N2} TL. (İrtibat: 02125550000)", t[2]));
            // Texts greet the account's contact person rather than its name and give the receipt
            // time, followed by each detail's amount and type.
            Assert.StartsWith($"SYN Ayşe Yılmaz, {_fis.TARIH:dd.MM.yyyy HH:mm:ss} tarihinde {100m:N2} TL tutarında Nakit tahsilat", texts[0][2]);
            Assert.Contains($"{50m:N2} TL tutarında Kredi Kartı tahsilat", texts[1][2]);
            Assert.Equal(texts[0][2], log[1]);

            var isaretler = Isaretler();
            // Only F1 is marked, with a send time. F2 keeps its false flag because its account has
            // no mobile number. F3, which has no details, and F4, from another company, stay null.
            Assert.Equal(true, isaretler[0][1]);
            Assert.IsType<DateTime>(isaretler[0][2]);
            Assert.Equal(new object[] { false, DBNull.Value }, isaretler[1].Skip(1));
            Assert.Equal(new object[] { DBNull.Value, DBNull.Value }, isaretler[2].Skip(1));
            Assert.Equal(new object[] { DBNull.Value, DBNull.Value }, isaretler[3].Skip(1));
        }

        [Fact]
        public async Task RefusedByProvider_IsLogged_AndNothingIsMarked()
        {
            await CalistirAsync("yanlis-parola");

            // The refused batch still writes one SmsLogs row, with Success false.
            Assert.Equal(false, Assert.Single(Loglar())[0]);
            Assert.All(Isaretler(), f => Assert.NotEqual(true, f[1]));
        }

        [Fact]
        public async Task WithoutParameters_LogsAndSendsNothing()
        {
            var sms = await CalistirAsync(null);

            // Without parameters the check fails, a line is logged and no SmsLogs row is written.
            Assert.False(sms.NetGsmControl());
            Assert.Contains(_log, l => l.EndsWith("[SMS] Parametre yok. Sirket=" + Sirket));
            Assert.Empty(Loglar());
        }
    }
}
