/*
 * Checks a server for a newer release and downloads its installer file. GetVersionInfo reads the
 * version endpoint and returns a VersionInfo whose DownloadUrl is forced to HTTPS and whose Sha256
 * comes from the response. A caller then passes those values to DownloadUpdate. DownloadUpdate
 * refuses the download unless the URL is HTTPS on a host from the allow-list and a hash is given.
 * It streams the file to disk and deletes it if its SHA-256 differs from the expected hash.
 * Failures are returned as null or as a tuple with an error message; exceptions are not thrown to
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace CytaNor.Services.Api
{
    // API güncelleme işlemleri için servis sınıfı
    public class UpdateService
    {
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;
        private readonly AuthService _authService;

        public UpdateService(HttpClient httpClient, string baseUrl, AuthService authService)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _baseUrl = (baseUrl ?? string.Empty).TrimEnd('/');
            _authService = authService ?? throw new ArgumentNullException(nameof(authService));
        }

        // Sunucudan sürüm bilgisini al
        public async Task<VersionInfo> GetVersionInfo()
        {
            try
            {
                string requestUrl = $"{_baseUrl}/check_version.php";
                using var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
                
                // The bearer token is attached only when logged in; the version check is still
                // sent without it.
                if (_authService.IsAuthenticated)
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _authService.Token);
                }

                using var response = await _httpClient.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                {
                    Console.WriteLine($"Versiyon kontrolü hatası: HTTP {response.StatusCode}");
                    return null;
                }

                string responseJson = await response.Content.ReadAsStringAsync();
                // The JSON is parsed as a dynamic object, so a missing property reads as null
                // instead of throwing.
                dynamic result = JsonConvert.DeserializeObject(responseJson);

                // Any answer other than success true with a data object returns null, the same as
                // an HTTP or parse failure.
                if (result.success == true && result.data != null)
                {
                    // Older and newer field names are both accepted: version_number falls back to
                    // version, and sha256 falls back to file_sha256.
                    var info = new VersionInfo
                    {
                        Version = result.data.version_number ?? result.data.version,
                        DownloadUrl = result.data.download_url,
                        ReleaseNotes = result.data.release_notes,
                        IsMandatory = result.data.is_mandatory ?? false,
                        FileSize = result.data.file_size ?? 0,
                        Sha256 = (string)(result.data.sha256 ?? result.data.file_sha256)
                    };

                    // If release_date is absent, ReleaseDate keeps its default; an unparseable
                    // value is replaced by the current time from TimeUtil.NowTR.
                    if (result.data.release_date != null)
                    {
                        DateTime releaseDate;
                        if (DateTime.TryParse(result.data.release_date.ToString(), out releaseDate))
                        {
                            info.ReleaseDate = releaseDate;
                        }
                        else
                        {
                            info.ReleaseDate = TimeUtil.NowTR();
                        }
                    }

                    // İndirme URL'inde HTTPS zorunlu: güvensiz/null URL'leri temizle
                    if (!string.IsNullOrEmpty(info.DownloadUrl))
                    {
                        if (info.DownloadUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                        {
                            info.DownloadUrl = "https://" + info.DownloadUrl.Substring("http://".Length);
                        }
                        else if (!info.DownloadUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        {
                            info.DownloadUrl = "https://" + info.DownloadUrl;
                        }
                    }
                    else
                    {
                        // Sunucu indirme URL'si döndürmedi: indirme denenmeden çıkılır.
                        Console.WriteLine("Versiyon kontrolü: sunucu download_url döndürmedi, güncelleme atlandı.");
                        // A missing download URL is treated as no update, so callers never receive
                        // a VersionInfo without a URL.
                        return null;
                    }

                    return info;
                }

                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Versiyon kontrolü hatası: {ex.Message}");
                return null;
            }
        }

        // Güncelleme dosyasını indir. Dosya, sunucunun bildirdiği SHA-256 değeriyle
        // bütünlük doğrulamasından geçmeden kabul edilmez.
        public async Task<(bool Success, string FilePath, string ErrorMessage)> DownloadUpdate(string downloadUrl, string destinationPath, IProgress<int> progressCallback = null, CancellationToken cancellationToken = default, string expectedSha256 = null)
        {
            // The checks run in order: empty input, HTTPS scheme, allowed host, then hash present.
            // Nothing touches the disk until all four pass.
            try
            {
                if (string.IsNullOrEmpty(downloadUrl) || string.IsNullOrEmpty(destinationPath))
                {
                    return (false, null, "İndirme URL'i veya hedef yolu boş olamaz");
                }

                // Sadece HTTPS ve güvenilir alan adlarından indir (indirilen dosya daha sonra çalıştırılır)
                Uri parsedUri = new Uri(downloadUrl);
                // A relative or malformed URL makes the Uri constructor throw; the general catch
                // below turns that into an error tuple.
                if (parsedUri.Scheme != Uri.UriSchemeHttps)
                {
                    return (false, null, $"Güvensiz indirme adresi ({parsedUri.Scheme}). Güncellemeler yalnızca HTTPS üzerinden indirilir.");
                }
                if (!IsAllowedUpdateHost(parsedUri.Host))
                {
                    return (false, null, $"Güncelleme adresi güvenilir alan adında değil ({parsedUri.Host}). Lütfen appsite.example üzerinden manuel indirin.");
                }

                // Bütünlük doğrulaması olmadan (SHA-256 yoksa) indirilen dosyayı çalıştırmayız.
                if (string.IsNullOrWhiteSpace(expectedSha256))
                {
                    // A missing expected hash stops the download early, so every file returned as
                    // a success has been checked against a hash.
                    return (false, null, "Sunucu güncelleme dosyasının bütünlük özetini (SHA-256) bildirmedi; otomatik kurulum yapılamıyor. Lütfen 'Manuel İndir' ile tarayıcıdan indirin.");
                }

                // Hedef dizinin var olduğundan emin ol
                string directory = Path.GetDirectoryName(destinationPath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Varolan dosyayı sil
                if (File.Exists(destinationPath))
                {
                    // Deletion errors are ignored here; a locked file will instead make the
                    // FileStream below throw, which the outer catch reports.
                    try { File.Delete(destinationPath); }
                    catch { }
                }

                // A separate client is used with a 10-minute timeout and no bearer header; the
                // shared _httpClient is not used for the download.
                using (var downloadClient = new HttpClient())
                {
                    downloadClient.Timeout = TimeSpan.FromMinutes(10);
                    // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                    // streamed to disk in chunks instead of being buffered in memory.
                    using (var response = await downloadClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            return (false, null, $"İndirme başarısız oldu. HTTP Kodu: {response.StatusCode}, Açıklama: {response.ReasonPhrase}");
                        }

                        // Without a Content-Length header, totalBytes is 0 and no progress is
                        // reported.
                        long totalBytes = response.Content.Headers.ContentLength ?? 0;

                        using (var contentStream = await response.Content.ReadAsStreamAsync())
                        using (var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            byte[] buffer = new byte[81920]; // 80KB buffer
                            long totalRead = 0;
                            int bytesRead;

                            while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                            {
                                await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                                totalRead += bytesRead;

                                if (totalBytes > 0 && progressCallback != null)
                                {
                                    // The multiply happens in long before the divide: 40,960 of
                                    // 163,840 bytes reports 25.
                                    int progressPercentage = (int)((totalRead * 100) / totalBytes);
                                    progressCallback.Report(progressPercentage);
                                }
                            }
                        }
                    }

                    // İndirilen dosyanın boyutunu kontrol et
                    if (File.Exists(destinationPath) && new FileInfo(destinationPath).Length > 0)
                    {
                        // Bütünlük doğrulaması: beklenen SHA-256 ile indirilen dosyanın özetini karşılaştır.
                        if (!string.IsNullOrWhiteSpace(expectedSha256))
                        {
                            string actualSha256 = ComputeSha256(destinationPath);
                            // The computed hash is uppercase hex and the expected one is trimmed
                            // and compared ignoring case, so " ab12…" matches "AB12…".
                            if (!string.Equals(actualSha256, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                            {
                                TryDelete(destinationPath);
                                return (false, null, "İndirilen güncelleme dosyasının bütünlük doğrulaması (SHA-256) başarısız oldu. Dosya silindi.");
                            }
                        }
                        else
                        {
                            Console.WriteLine("Uyarı: Sunucu SHA-256 bildirmedi; güncelleme dosyası özet ile doğrulanamadı.");
                        }

                        // On success the caller gets back the same destinationPath it passed in.
                        return (true, destinationPath, null);
                    }
                    else
                    {
                        return (false, null, "İndirilen dosya 0 bayt boyutunda.");
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // A partly written file is removed on every failure path so that no partial
                // installer is left on disk.
                TryDelete(destinationPath);
                return (false, null, "İndirme iptal edildi.");
            }
            catch (Exception ex)
            {
                TryDelete(destinationPath);
                return (false, null, $"Güncelleme indirilirken hata: {ex.Message}");
            }
        }

        /// <summary>
        /// The match is exact on the full host name, so a subdomain passes only if it is listed.
        /// The set is rebuilt on each call from the two fixed names plus the hosts of
        /// Config.UpdateDownloadUrl and Config.WebBaseUrl.
        /// </summary>
        private static bool IsAllowedUpdateHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }
            var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "appsite.example", "www.appsite.example" };
            foreach (var candidate in new[] { Config.UpdateDownloadUrl, Config.WebBaseUrl })
            {
                // A configured URL adds its host only if it is absolute and HTTPS; a relative or
                // http value is skipped.
                if (Uri.TryCreate(candidate, UriKind.Absolute, out var cu) && cu.Scheme == Uri.UriSchemeHttps)
                {
                    allowed.Add(cu.Host);
                }
            }
            return allowed.Contains(host);
        }

        private static string ComputeSha256(string path)
        {
            using var stream = File.OpenRead(path);
            using var sha = SHA256.Create();
            byte[] hash = sha.ComputeHash(stream);
            // BitConverter gives "AB-12-…"; removing the dashes leaves 64 uppercase hex characters
            // for the 32-byte hash.
            return BitConverter.ToString(hash).Replace("-", "");
        }

        private static void TryDelete(string path)
        {
            // All errors are swallowed so that cleanup inside a catch block cannot replace the
            // original error message.
            try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); }
            catch { }
        }
    }
}
