/*
 * Sends a batch of SMS messages as one JSON POST to an HTTP SMS endpoint and records each attempt
 * in the SmsLogs table. The constructor reads the endpoint from app settings. It reads the
 * credentials and sender header from the first TopluMesajParametreleri row with SmsEntegrasyonTuru
 * 1, and sets IsConfigured when both user name and password are non-blank. SmsGonderAsync wraps
 * the caller's list into an SmsRequest and hands it to SendSmsAsync. SendSmsAsync posts with Basic
 * authentication, parses the reply code, writes one log row and maps the outcome to a
 * CustomerResponse. Nothing in the send path checks IsConfigured.
 */
using ErpEntityLibrary;
using QuantumErpServisi.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QuantumErpServisi.Services.BildirimServisi
{
    internal class NetgsmSmsService
    {
        /// <summary>
        /// Static, so one client and its connection pool are shared by every instance; per-call
        /// state such as credentials goes on the request message, not on this client.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        private readonly Action<string> _log;
        private readonly string _sirketKodu;

        /// <summary>
        /// Stays false unless a parameter row was found with non-blank user name and password; also
        /// forced false when reading parameters threw.
        /// </summary>
        internal bool IsConfigured { get; private set; }

        // Parametrelerden gelecek

        private string _username = "";
        private string _password = "";
        private string _url = "https://api.netgsm.com.tr/sms/rest/v2/send"; // Send (JSON) endpoint
        private string _smsHeader = "";

        internal NetgsmSmsService(Action<string> log, string sirketKodu)
        {
            _log = log;
            _sirketKodu = sirketKodu;
            // The ?? keeps the default only when the NetgsmUrl key is missing; an empty string
            // setting still replaces it.
            _url = System.Configuration.ConfigurationManager.AppSettings["NetgsmUrl"] ?? _url;

            try
            {
                using (var context = new Erp_EntitiyEntities())
                {
                    // Only the first matching row is used; if none exists, the credential fields
                    // keep their empty defaults and IsConfigured stays false.
                    var par = context.TopluMesajParametreleri.Where(p => p.SmsEntegrasyonTuru == 1).FirstOrDefault();
                    if (par != null)
                    {
                        _username = par.SmsMutluCellUserName;
                        _password = par.SmsMutluCellParola;
                        _smsHeader = par.SmsOrganizatorBaslik;
                        IsConfigured = !string.IsNullOrWhiteSpace(_username) && !string.IsNullOrWhiteSpace(_password);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures here are logged, not thrown, so construction completes and the caller
                // learns of the problem only through IsConfigured.
                _log?.Invoke($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [SMS] Parametre okuma hatası: {ex.Message}");
                IsConfigured = false;
            }
        }

        internal async Task<CustomerResponse> SmsGonderAsync(List<SmsMessage> smsList, CancellationToken token)
        {
            // The caller's list goes out unchanged in a single request, so every message shares
            // the same header, encoding and filter setting.
            var request = new SmsRequest
            {
                msgheader = _smsHeader, //57595 numarası ama biz kendi header bilgimizi kullanıyoruz, ünsüz olmasına dikkat edilecek 
                messages = smsList,     // birden fazla SMS göndermek için yapılan kontrol yani 
                encoding = "TR", // Türkçe karakter 
                iysfilter = "0" // OR (bireysel müşteriler için iy kaydı üzerinden gnder) TACIR (Ticarî ileti olduğunun ispatlanması gerekiyor gerekiyor) BIREYSEL
            };

            // Gönder ve sonucu döndür
            return await SendSmsAsync(request, token);

        }

        /// <summary>
        /// Any exception in this block, including cancellation, network errors, unparsable replies
        /// and a failed log save, is caught and turned into a failed CustomerResponse, so callers
        /// get a result instead of a throw.
        /// </summary>
        private async Task<CustomerResponse> SendSmsAsync(SmsRequest request, CancellationToken token)
        {
            try
            {
                // Request'i JSON'a çevir
                string smsJson = JsonSerializer.Serialize(request);

                // İçerik oluştur
                var content = new StringContent(smsJson, Encoding.UTF8, "application/json");

                // HttpRequestMessage oluştur
                using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, _url))
                {
                    requestMessage.Content = content;

                    // Basic Auth için token oluştur
                    string authToken = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{_username}:{_password}"));
                    // The Basic value is Base64 of "user:password"; for example user "a" and
                    // password "b" encode the bytes of "a:b". Setting it on this message leaves
                    // the shared client's default headers untouched.
                    requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Basic", authToken);

                    // SMS isteğini gönder
                    var response = await _httpClient.SendAsync(requestMessage, token);

                    // Yanıtı oku
                    string responseContent = await response.Content.ReadAsStringAsync();

                    // Response parse et
                    var result = JsonSerializer.Deserialize<SmsResponse>(responseContent);

                    // SmsLogs tablosunu buraya doldurabildik
                    using (var context = new Erp_EntitiyEntities())
                    {
                        // Only the reply code "00" counts as success; any other code is logged as
                        // failed. The HTTP status of the response is not inspected, only the
                        // parsed body.
                        if (result.code == "00") // Eğer gönderilen mesaj sorunsuz gönderilebilmişse code = 00 alıyorum
                        {
                            // One row per request: Message holds only the first message's text,
                            // while RecipientNumbers joins every number with commas, so numbers
                            // "a" and "b" give "a,b".
                            var log = new SmsLogs
                            {
                                SirketKodu = _sirketKodu,
                                CreatedAt = DateTime.Now,
                                Success = true,

                                //smsList bilgisi message List içerisine burada giriyor
                                Message = request.messages.FirstOrDefault()?.msg,

                                ResponseContent = responseContent,
                                RecipientNumbers = string.Join(",", request.messages.Select(m => m.no)),
                                GonderenKullanici = "QuantumErpService"
                            };
                            context.SmsLogs.Add(log);
                        }
                        else // Eğer başarılı gönderilemezse
                        {
                            var log = new SmsLogs
                            {
                                SirketKodu = _sirketKodu,
                                CreatedAt = DateTime.Now,
                                Success = false,

                                //smsList bilgisi message List içerisine burada giriyor
                                Message = request.messages.FirstOrDefault()?.msg,

                                ResponseContent = responseContent,
                                RecipientNumbers = string.Join(",", request.messages.Select(m => m.no)),
                                GonderenKullanici = "QuantumErpService"
                            };
                            context.SmsLogs.Add(log);
                        }
                        // The log row is saved before the result is returned, so a save failure
                        // sends control to the catch and reports failure even after a reply
                        // arrived.
                        await context.SaveChangesAsync(token);
                    }

                    // Both outcomes return the raw reply body in ResponseMessage so callers can
                    // read the provider's code themselves.
                    if (result.code == "00")
                    {

                        //Başarılı yanıtı
                        return new CustomerResponse()
                        {
                            Success = true,
                            Message = "Sms başarıyla gönderildi",
                            ResponseMessage = responseContent,
                        };
                    }
                    else
                    {
                        //Başarısız yanıtı
                        return new CustomerResponse()
                        {
                            Success = false,
                            Message = "Sms gönderilemedi",
                            ResponseMessage = responseContent,
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message goes to the log callback; the full exception text is
                // returned to the caller in ResponseMessage.
                _log?.Invoke($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [SMS] Gönderim hatası: {ex.Message}");

                return new CustomerResponse()
                {
                    Success = false,
                    Message = "Sms Gönderilemedi",
                    ResponseMessage = "Toplu Sms Gönderme Hatası:" + ex.ToString(),
                };
            }
        }
    }
}
