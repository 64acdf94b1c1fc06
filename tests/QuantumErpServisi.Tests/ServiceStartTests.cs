/*
 * Tests the service program's startup. One theory calls the private nested Args.GetValue through
 * reflection. One fact runs the built executable under mono-service until every company has
 * finished its closing job, stops it with SIGTERM and reads the shared log file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace QuantumErpServisi.Tests
{
    public class ServiceStartTests
    {
        /// <summary>
        /// The key matches regardless of case. A value given as a separate argument is trimmed but
        /// keeps its quotes. An empty value after '=', or a key with nothing after it, gives null.
        /// </summary>
        [Theory]
        [InlineData(new[] { "--serviceName", "\"X\"" }, "\"X\"")]
        [InlineData(new[] { "--SERVICENAME", " X " }, "X")]
        [InlineData(new[] { "--serviceName=" }, null)]
        [InlineData(new[] { "x", "--serviceName" }, null)]
        public void ArgsGetValue_ReadsOnlyTheFirstMatch(string[] args, string expected)
        {
            var getValue = typeof(Program).GetNestedType("Args", BindingFlags.NonPublic).GetMethod("GetValue", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(expected, getValue.Invoke(null, new object[] { args, "--serviceName" }));
        }

        // The double-dash form wins and "key=value" loses its quotes, so this runs every job.
        [Fact]
        public void StartsUnderMonoService_RunsEveryJobForEachCompany_AndStops()
        {
            // Guarantees the company list is not empty; with no companies the wait loop below
            // would end at once.
            if (!Db.Query("SELECT 1 FROM Sirketler WHERE SirketKodu = @p0", "BASLAT").Any())
                Db.Query("INSERT INTO Sirketler (SirketKodu) VALUES (@p0)", "BASLAT");
            var sirketler = Db.Query("SELECT SirketKodu FROM Sirketler").Select(r => (string)r[0]).ToList();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuantumErpServisi.exe");
            string logFile = Path.Combine(Path.GetDirectoryName(exe), "QuantumErpService_All.log");
            File.Delete(logFile);

            var service = Process.Start(new ProcessStartInfo("mono-service",
                $"--no-daemon -l:{Path.GetTempFileName()}.lock \"{exe}\" -serviceName QuantumErpService_Sms --serviceName=\"QuantumErpService_All\"") { UseShellExecute = false });
            Func<string> log = () => File.Exists(logFile) ? File.ReadAllText(logFile) : "";
            // Polls every half second for up to 120 tries, about a minute, until the log shows the
            // finish line for every company.
            for (int i = 0; i < 120 && !sirketler.All(s => log().Contains("[OzelHesap] Bitti. Sirket=" + s)); i++)
                Thread.Sleep(500);
            // The TERM signal triggers the service's stop path, which writes the final line
            // checked at the end.
            Process.Start("kill", "-TERM " + service.Id).WaitForExit();
            Assert.True(service.WaitForExit(60000));

            Assert.Contains("Servis başladı: QuantumErpService_All", log());
            Assert.All(sirketler, s => Assert.Contains("[UrunAgaci] Çalıştı (placeholder). Sirket=" + s, log()));
            Assert.All(sirketler, s => Assert.Contains("[OzelHesap] Bitti. Sirket=" + s, log()));
            Assert.EndsWith("Servis durdu: QuantumErpService_All" + Environment.NewLine, log());
        }
    }
}
