/*
 * Checks one run of the account-closing service against a live database, scoped to a test company
 * code. Cari creates an account through the entity context and adds its movements through raw SQL.
 * Hareketler reads the movements back newest first. The test wipes the company's rows, seeds three
 * accounts, runs the service once and compares each account's open amounts with its balance spread
 * from the newest movement on the balance's side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ErpEntityLibrary;
using QuantumErpServisi.Services;
using Xunit;

namespace QuantumErpServisi.Tests
{
    public class OzelHesapTests
    {
        private const string Sirket = "OZELTEST";

        /// <summary>
        /// Each tuple gives a day of the month, the debit, the credit and a starting open amount.
        /// Tutar is stored as debit plus credit, both open columns get the same starting value, and
        /// a null is sent as DBNull.
        /// </summary>
        private static int Cari(string kodu, params (int Gun, decimal Borc, decimal Alacak, decimal? Acik)[] hareketler)
        {
            using (var db = new Erp_EntitiyEntities())
            {
                var cari = db.Cariler.Add(new Cariler { SirketKodu = Sirket, Kodu = kodu, Adi = kodu });
                db.SaveChanges();
                foreach (var h in hareketler)
                    Db.Query("INSERT INTO CariHareketleri (CariId, SirketKodu, Tarih, Tutar, Borc, Alacak, AcikTutar, AcikTutarOzelHesap) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, CAST(@p6 AS DECIMAL(18,2)), CAST(@p6 AS DECIMAL(18,2)))",
                        cari.CariId, Sirket, new DateTime(2026, 1, h.Gun), h.Borc + h.Alacak, h.Borc, h.Alacak, (object)h.Acik ?? DBNull.Value);
                return cari.CariId;
            }
        }

        private static List<object[]> Hareketler(int cariId) =>
            Db.Query("SELECT AcikTutar, Vade, AcikTutarOzelHesap, Tarih FROM CariHareketleri WHERE CariId = @p0 ORDER BY Tarih DESC", cariId);

        [Fact]
        public async Task SpreadsTheBalanceOverTheBalanceSideNewestFirst()
        {
            Db.Query("DELETE FROM CariHareketleri WHERE SirketKodu = @p0; DELETE FROM Cariler WHERE SirketKodu = @p0", Sirket);
            // Balance 150 over debits 100, 80 and 50 (newest first), open amounts still null.
            int borclu = Cari("BORCLU", (20, 100, 0, null), (15, 0, 80, null), (10, 80, 0, null), (5, 50, 0, null));
            // Balance -80 over credits 70 and 40.
            int alacakli = Cari("ALACAKLI", (20, 0, 70, 0), (10, 0, 40, 0), (5, 30, 0, 30));
            // Open amounts already agree with the balance of 100, though not newest first.
            int uyumlu = Cari("UYUMLU", (20, 60, 0, 20), (10, 40, 0, 80));
            var log = new List<string>();

            await new OzelHesapServisi(Sirket, log.Add).OzelHesapKapatHizliSetBazliAsync(0, true, CancellationToken.None);

            // Balance 150: the day-20 debit takes 100 and the day-10 debit takes the remaining 50.
            // The day-5 debit and the credit row get 0.
            Assert.Equal(new decimal[] { 100, 0, 50, 0 }, Hareketler(borclu).Select(h => (decimal)h[0]));
            Assert.All(Hareketler(borclu), h => Assert.Equal(h[3], h[1]));
            // The second open column ends as each row's full amount, 100, 80, 80 and 50, replacing
            // the seeded nulls.
            Assert.Equal(new decimal[] { 100, 80, 80, 50 }, Hareketler(borclu).Select(h => (decimal)h[2]));
            // Balance -80: the credits take 70 and then 10, and the debit row drops from 30 to 0.
            Assert.Equal(new decimal[] { 70, 10, 0 }, Hareketler(alacakli).Select(h => (decimal)h[0]));
            Assert.Equal(new decimal[] { 20, 80 }, Hareketler(uyumlu).Select(h => (decimal)h[0]));
            Assert.Contains(log, l => l.Contains("Kapatılıyor: BORCLU"));
            Assert.DoesNotContain(log, l => l.Contains("Kapatılıyor: UYUMLU"));
        }
    }
}
