/*
 * Talks to a remote credit API over HTTP, sending the bearer token from AuthService. It reads the
 * user's credit in minutes, checks whether a duration in seconds is covered, deducts credit before
 * a transcription starts, and saves a finished transcription. Each public call first checks
 * AuthService.IsAuthenticated, and server-reported credit is written back through
 * AuthService.UpdateUserCredit. GetCachedCredit reads the locally held value from
 * AuthService.UserData, which the read and deduct paths fall back on when the server fails. The
 * read, check and deduct methods report failures as result tuples with a message, while
 * SaveTranscriptionToApi throws instead.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CytaNor.Services.Api
{
    public class CreditService
    {
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;
        private readonly AuthService _authService;

        // Kredi bilgisi kaynaklarını belirten sabitler
        public const string SOURCE_SERVER = "Sunucudan alındı";
        public const string SOURCE_CACHE = "Önbellekten alındı";

        // Belirli bir kredi bilgi mesajının güvenilir bir sunucu/önbellek yanıtı olup olmadığını kontrol eder
        public static bool IsCreditInfoReliable(string message)
        {
            // Only these two exact strings count. Every other message GetCreditInfo can return,
            // such as the not-signed-in or HTTP error text, comes with a credit of 0.
            return message == SOURCE_SERVER || message == SOURCE_CACHE;
        }

        public CreditService(HttpClient httpClient, string baseUrl, AuthService authService)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            // Trailing slashes are trimmed so that appending "/get_user_credit.php" gives a single
            // slash. A null base URL becomes empty, which leaves only the relative endpoint path.
            _baseUrl = baseUrl?.TrimEnd('/') ?? string.Empty;
            _authService = authService ?? throw new ArgumentNullException(nameof(authService));
        }

        // Kredi bilgisini getirir - bu, işlem başlatılmadan önce kontrol edilecek ilk fonksiyon
        public async Task<(double credit, string message)> GetCreditInfo()
        {
            try
            {
                if (!_authService.IsAuthenticated)
                {
                    return (0, "Oturum açılmamış");
                }

                var url = $"{_baseUrl}/get_user_credit.php";
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _authService.Token);

                var response = await _httpClient.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                {
                    // API başarısız olursa ve bir önbellek varsa, önbellekten dön
                    double cachedCredit = GetCachedCredit();
                    // The cache is used only when it holds a positive value, so a cached 0 and a
                    // missing cache both produce the HTTP error message.
                    if (cachedCredit > 0)
                    {
                        return (cachedCredit, SOURCE_CACHE);
                    }
                    return (0, $"Kredi bilgisi alınamadı: HTTP {response.StatusCode}");
                }

                var responseContent = await response.Content.ReadAsStringAsync();
                var jsonResponse = JObject.Parse(responseContent);

                // A missing or false success field counts as failure and returns 0 with the
                // server's message, without trying the cache as the HTTP failure path does.
                if (!(jsonResponse["success"]?.Value<bool>() ?? false))
                {
                    string? errorMessage = jsonResponse["message"]?.Value<string>() ?? "Kredi bilgisi alınamadı";
                    return (0, errorMessage);
                }

                double credit = 0;
                // If credit_minutes is absent, credit stays 0 and is still stored and returned as
                // a server value, overwriting the cached credit.
                if (jsonResponse["data"]?["credit_minutes"] != null)
                {
                    credit = jsonResponse["data"]?["credit_minutes"]?.Value<double>() ?? 0;
                }

                // Başarılı kredi alımı sonrası, kullanıcı krediyi yerel önbellekte güncelle
                _authService.UpdateUserCredit(credit);
                return (credit, SOURCE_SERVER);
            }
            catch (Exception ex)
            {
                // Hata durumunda bile önbellekteki krediyi döndürmeyi dene
                double cachedCredit = GetCachedCredit();
                // This catch also covers invalid JSON and network errors, giving them the same
                // positive-cache fallback as an HTTP failure.
                if (cachedCredit > 0)
                {
                    return (cachedCredit, SOURCE_CACHE);
                }
                return (0, $"Kredi bilgisi alınamadı: {ex.Message}");
            }
        }

        // Krediyi kontrol eder - bu fonksiyon sadece bilgilendirme amaçlı, kredi düşme yapmıyor
        public async Task<(bool hasSufficientCredit, string message, double neededCredit, double availableCredit)> CheckSufficientCredit(double duration)
        {
            try
            {
                if (!_authService.IsAuthenticated)
                {
                    return (false, "Oturum açılmamış", 0, 0);
                }

                // Dakikayı yukarı yuvarla - örneğin 1.2 dk = 2 dk kredi
                double neededCredit = Math.Ceiling(duration / 60.0);

                // Kredi bilgisini al - bu fonksiyon sunucudan en güncel krediyi getirmeyi deneyecek
                var (credit, message) = await GetCreditInfo();

                // The comparison uses whatever GetCreditInfo returned, so a cached value can pass
                // the check. Any failure that yields 0 fails whenever at least one minute is
                // needed, while a duration of 0 needs 0 minutes.
                if (credit < neededCredit)
                {
                    return (false, $"Yetersiz kredi. Gerekli: {neededCredit:F1} dk, Mevcut: {credit:F1} dk",
                        neededCredit, credit);
                }

                return (true, "Yeterli kredi mevcut", neededCredit, credit);
            }
            catch (Exception ex)
            {
                return (false, $"Kredi kontrolü sırasında hata: {ex.Message}", 0, 0);
            }
        }

        // Krediyi transcription başlatmadan önce düşürür
        public async Task<(bool success, string message, double remainingCredit)> DeductCreditBeforeTranscription(double duration, string fileName)
        {
            try
            {
                if (!_authService.IsAuthenticated)
                {
                    return (false, "Oturum açılmamış", 0);
                }

                // Dakikayı iki ondalık basamağa yuvarla
                double durationMinutes = Math.Round(duration / 60.0, 2);

                var url = $"{_baseUrl}/deduct_credit.php";

                var content = new StringContent(
                    JsonConvert.SerializeObject(new
                    {
                        duration_seconds = duration,
                        duration_minutes = durationMinutes,
                        file_name = fileName,
                        action_type = "transcription_start"
                    }),
                    System.Text.Encoding.UTF8,
                    "application/json"
                );

                var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _authService.Token);
                request.Content = content;

                var response = await _httpClient.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                {
                    // On an HTTP error the cached credit is reported as remaining and is left
                    // unchanged, since nothing was confirmed by the server.
                    return (false, $"Kredi işlemi yapılamadı (HTTP {(int)response.StatusCode}). İşlem başlatılmadı.", GetCachedCredit());
                }

                var responseContent = await response.Content.ReadAsStringAsync();
                dynamic result = JsonConvert.DeserializeObject(responseContent)!;

                if (result.success == true)
                {
                    // A successful response without remaining_credit stores and returns 0 as the
                    // user's credit.
                    double remainingCredit = (double)(result.data?.remaining_credit ?? 0);
                    _authService.UpdateUserCredit(remainingCredit);

                    return (true, "Kredi başarıyla düşürüldü", remainingCredit);
                }
                else
                {
                    // When success is missing or not true, the server's message is passed through,
                    // and the cached credit is reported unchanged.
                    return (false, result.message?.ToString() ?? "Kredi işlemi yapılamadı. İşlem başlatılmadı.", GetCachedCredit());
                }
            }
            catch (Exception ex)
            {
                return (false, $"Kredi düşme hatası: {ex.Message}. İşlem başlatılmadı.", GetCachedCredit());
            }
        }

        /// <summary>
        /// Posts the transcript text, the duration in seconds and minutes, the file name, the
        /// speaker count and a deduct_credit flag. It returns the whole parsed response on success
        /// and throws when the user is not signed in, on an HTTP error (with the response body in
        /// the message), or when success is not true.
        /// </summary>
        public async Task<object> SaveTranscriptionToApi(string text, double duration, string fileName, int speakerCount = 0)
        {
            if (!_authService.IsAuthenticated)
            {
                throw new Exception("Oturum açılmamış");
            }

            var url = $"{_baseUrl}/save_transcription.php";

            // Dakikaları iki ondalık basamağa yuvarla
            double durationMinutes = Math.Round(duration / 60.0, 2);

            var content = new StringContent(
                JsonConvert.SerializeObject(new
                {
                    text = text,
                    duration_seconds = duration,
                    duration_minutes = durationMinutes,
                    file_name = fileName,
                    speaker_count = speakerCount, // Konuşmacı sayısını aktar
                    deduct_credit = true
                }),
                System.Text.Encoding.UTF8,
                "application/json"
            );

            var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _authService.Token);
            request.Content = content;

            var response = await _httpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                throw new Exception($"Kayıt hatası: HTTP {response.StatusCode} - {errorContent}");
            }

            var responseContent = await response.Content.ReadAsStringAsync();
            dynamic result = JsonConvert.DeserializeObject(responseContent)!;

            if (result.success == true)
            {
                // The cached credit is updated only when remaining_credit is present, unlike the
                // deduct path, which stores 0 when it is missing.
                if (result.data?.remaining_credit != null)
                {
                    _authService.UpdateUserCredit((double)result.data.remaining_credit);
                }
                return result;
            }

            throw new Exception(result.message?.ToString() ?? "Bilinmeyen API hatası");
        }

        // Yerel önbellekten kredi değerini alır - sadece geçici API hataları durumunda kullanılır
        private double GetCachedCredit()
        {
            try
            {
                // Reads the cached credit_minutes entry as text and converts it to a number. A
                // conversion failure falls through to 0, so callers cannot tell an unreadable
                // cache from an empty one.
                if (_authService.UserData?["credit_minutes"] != null)
                {
                    return Convert.ToDouble(_authService.UserData["credit_minutes"]?.ToString()!);
                }
            }
            catch
            {
                // Hata durumunda 0 dön
            }
            return 0;
        }
    }
}
