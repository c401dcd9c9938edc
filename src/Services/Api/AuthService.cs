/*
 * Manages the signed-in session. It gets a token either by email and password or by a browser
 * approval flow that is polled with a random request id, verifier and short code. It keeps the
 * token, the user JSON and the expiry in memory and, for verified accounts with RememberSession
 * on, in session.json under ApplicationData. The constructor loads any saved session, and
 * CheckToken compares its expiry with the current UTC time. Server failures become messages
 * through ServerErrorText: Login returns them in its result, GetApiKey throws them, and
 * PollBrowserLogin reports them as transient pending results.
 */
using System;
using System.Dynamic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CytaNor.Services.Api
{
    // Oturum açma, oturumun diskte saklanması ve tarayıcı ile giriş işlemleri için servis sınıfı
    public class AuthService
    {
        /// <summary>
        /// There are 32 characters, and because 256 is a multiple of 32, b % 32 picks each
        /// character with equal chance.
        /// </summary>
        private const string ShortCodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;
        /// <summary>
        /// Stored in UTC; DateTime.MinValue means there is no usable expiry.
        /// </summary>
        private DateTime _expiresAt;

        public string Token { get; private set; }
        public JObject UserData { get; private set; }
        public bool IsAuthenticated => !string.IsNullOrEmpty(Token);
        // "Beni Hatırla" işaretli değilse oturum yalnızca bu çalışma için bellekte tutulur.
        public bool RememberSession { get; set; } = true;

        // Oturum, WindowPlacement'ın window.json dosyasının yanında saklanır.
        private static string SessionPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            ".TranscriptionAppBeta", "session.json");

        public AuthService(HttpClient httpClient, string baseUrl)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            // A trailing slash is trimmed so appending "/login.php" does not produce a double
            // slash.
            _baseUrl = (baseUrl ?? string.Empty).TrimEnd('/');
            LoadSession();
        }

        /// <summary>
        /// Returns a dynamic object with success, isVerified and message. HTTP errors and
        /// success:false come back as a message, while exceptions from the request itself are not
        /// caught here.
        /// </summary>
        public async Task<dynamic> Login(string email, string password)
        {
            dynamic result = new ExpandoObject();
            result.success = false;
            result.isVerified = false;
            result.message = null;

            var content = new StringContent(
                JsonConvert.SerializeObject(new { email, password }), Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync($"{_baseUrl}/login.php", content);
            string body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                result.message = ServerErrorText.FromHttpFailure(response.StatusCode, body);
                return result;
            }

            var json = ServerErrorText.ParseJsonOrThrow(body);
            // A missing or false success field is treated as a failed login.
            if (json["success"]?.Value<bool>() != true)
            {
                result.message = ServerErrorText.RepairMojibake(json["message"]?.ToString()) ?? "Giriş başarısız.";
                return result;
            }

            // Token and user data are kept in memory; KeepSession writes them to disk only for
            // verified accounts.
            KeepSession(json);
            result.success = true;
            result.isVerified = IsVerified();
            return result;
        }

        // Kayıtlı ve süresi dolmamış bir oturum var mı, e-postası doğrulanmış mı?
        public (bool IsValid, bool IsVerified) CheckToken()
        {
            // An expired saved session is reported invalid but not cleared.
            bool valid = IsAuthenticated && _expiresAt > DateTime.UtcNow;
            return (valid, valid && IsVerified());
        }

        public void ClearAuthInfo()
        {
            Token = null;
            UserData = null;
            _expiresAt = DateTime.MinValue;
            // Errors while deleting the file are ignored; the in-memory session is cleared either
            // way.
            try { if (File.Exists(SessionPath)) File.Delete(SessionPath); }
            catch { }
        }

        public string GetUserEmail()
        {
            return UserData?["email"]?.ToString();
        }

        public void UpdateUserCredit(double credit)
        {
            if (UserData == null) return;
            // The credit is updated in memory and the session file is rewritten when
            // RememberSession is on.
            UserData["credit_minutes"] = credit;
            SaveSession();
        }

        // Tarayıcıyı token ile oturum açtırıp istenen sayfaya götüren bağlantı.
        public string GetAutoLoginUrl(string page)
        {
            if (!IsAuthenticated) return null;
            // The token goes into the query string, escaped like the page name.
            return $"{Config.WebBaseUrl.TrimEnd('/')}/auto_login.php?token={Uri.EscapeDataString(Token)}&page={Uri.EscapeDataString(page ?? string.Empty)}";
        }

        public async Task<string> GetApiKey()
        {
            if (!IsAuthenticated) throw new Exception("Oturum açılmamış");

            using var request = new HttpRequestMessage(HttpMethod.Get, $"{_baseUrl}/get_api_key.php");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
            using var response = await _httpClient.SendAsync(request);
            string body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                throw new Exception(ServerErrorText.FromHttpFailure(response.StatusCode, body));

            var json = ServerErrorText.ParseJsonOrThrow(body);
            if (json["success"]?.Value<bool>() != true)
                throw new Exception(ServerErrorText.RepairMojibake(json["message"]?.ToString()) ?? "API anahtarı alınamadı.");
            // This can return null when the response has no api_key field.
            return json["api_key"]?.ToString();
        }

        public BrowserLoginRequest CreateBrowserLoginRequest()
        {
            var code = new StringBuilder();
            // Eight random bytes give eight characters with a dash after the fourth, in the form
            // XXXX-XXXX.
            foreach (byte b in RandomBytes(8))
            {
                if (code.Length == 4) code.Append('-');
                code.Append(ShortCodeAlphabet[b % ShortCodeAlphabet.Length]);
            }

            var request = new BrowserLoginRequest
            {
                RequestId = ToHex(RandomBytes(16)),
                Verifier = ToHex(RandomBytes(32)),
                ShortCode = code.ToString()
            };
            // The short code and the hex id contain only URL-safe characters, so they are inserted
            // without escaping.
            request.Url = $"{Config.WebBaseUrl.TrimEnd('/')}/desktop_login.php?request_id={request.RequestId}&code={request.ShortCode}";
            return request;
        }

        public async Task<BrowserLoginPollResult> PollBrowserLogin(BrowserLoginRequest request, CancellationToken cancellationToken)
        {
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(new
                {
                    request_id = request.RequestId,
                    verifier = request.Verifier,
                    short_code = request.ShortCode
                }), Encoding.UTF8, "application/json");
                using var response = await _httpClient.PostAsync($"{_baseUrl}/browser_login_poll.php", content, cancellationToken);
                string body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                    return new BrowserLoginPollResult { Status = "pending", Transient = true, Message = ServerErrorText.FromHttpFailure(response.StatusCode, body) };

                var json = ServerErrorText.ParseJsonOrThrow(body);
                var result = new BrowserLoginPollResult
                {
                    Status = json["status"]?.ToString() ?? "pending",
                    Message = ServerErrorText.RepairMojibake(json["message"]?.ToString())
                };
                if (result.Status == "approved")
                {
                    // Only an approved poll takes over the token and user data from the response.
                    KeepSession(json);
                    result.IsVerified = IsVerified();
                }
                return result;
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // Ağ hatası geçicidir; bir sonraki sorguda yeniden denenir.
                return new BrowserLoginPollResult { Status = "pending", Transient = true, Message = ex.Message };
            }
        }

        private bool IsVerified()
        {
            // A missing or non-true is_verified field counts as unverified.
            return UserData?["is_verified"]?.Value<bool>() == true;
        }

        private void KeepSession(JObject json)
        {
            Token = json["token"]?.ToString();
            UserData = json["user"] as JObject ?? new JObject();
            // Without expires_at, the session is given 30 days from now.
            _expiresAt = json["expires_at"]?.Value<DateTime?>()?.ToUniversalTime() ?? DateTime.UtcNow.AddDays(30);
            // E-postası doğrulanmamış hesabın oturumu saklanmaz; sonraki açılış giriş ekranıyla başlar.
            if (IsVerified()) SaveSession();
        }

        private void SaveSession()
        {
            // With RememberSession off, nothing is written, but an existing file is not removed
            // here.
            if (!RememberSession) return;
            try
            {
                var session = new JObject { ["token"] = Token, ["expires_at"] = _expiresAt, ["user"] = UserData };
                Directory.CreateDirectory(Path.GetDirectoryName(SessionPath)!);
                File.WriteAllText(SessionPath, session.ToString());
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Oturum kaydedilemedi: {ex.Message}");
            }
        }

        private void LoadSession()
        {
            try
            {
                if (!File.Exists(SessionPath)) return;
                var session = JObject.Parse(File.ReadAllText(SessionPath));
                Token = session["token"]?.ToString();
                UserData = session["user"] as JObject;
                // A missing expires_at gives DateTime.MinValue, which CheckToken treats as
                // expired; read or parse errors are only logged.
                _expiresAt = session["expires_at"]?.Value<DateTime>().ToUniversalTime() ?? DateTime.MinValue;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Kayıtlı oturum okunamadı: {ex.Message}");
            }
        }

        private static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            // The cryptographic generator is used because the code, id and verifier together
            // identify the login request.
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return bytes;
        }

        private static string ToHex(byte[] bytes)
        {
            // Lowercase hex without separators: the bytes 0xAB, 0x01 become "ab01".
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }
    }
}
