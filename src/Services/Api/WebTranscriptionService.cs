/*
 * Drives a desktop client through a server-side transcription job over HTTP. A file is uploaded as
 * multipart form data, and the upload result is passed to a start call that returns a job id and a
 * record id. The status endpoint is then polled until the job completes, fails, times out or is
 * cancelled. Every request carries the signed-in user's bearer token and desktop headers, and each
 * POST also puts a new GUID token in both a header and the body. On completion the poll updates
 * the user's credit through AuthService and caches any timestamped segments per record id, which
 * GetTranscriptSegments later reads; edited text and speaker renames are sent back against the
 * same record id.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CytaNor.Services.Api
{
    /// <summary>
    /// Ortak web döküm akışını masaüstü API anahtarıyla kullanan servis.
    /// </summary>
    public class WebTranscriptionService
    {
        /// <summary>
        /// Shared client used for every call except the upload, which builds its own client with a
        /// longer timeout.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Supplies the authentication check and bearer token for each request, and receives the
        /// remaining credit after a completed job.
        /// </summary>
        private readonly AuthService _authService;
        /// <summary>
        /// Seconds between status polls while a job is still pending.
        /// </summary>
        private const int POLL_WAIT_SECONDS = 5;
        /// <summary>
        /// Timeout of the upload's own HttpClient, so large files are not limited by the shared
        /// client's timeout.
        /// </summary>
        private const int WEB_UPLOAD_TIMEOUT_MINUTES = 120;
        /// <summary>
        /// Overall wall-clock limit of the poll loop; it is checked only at the top of each
        /// iteration, so the last wait can run slightly past it.
        /// </summary>
        private const int WEB_POLL_TIMEOUT_HOURS = 3;
        /// <summary>
        /// Number of consecutive transient poll failures that are tolerated; the next one ends the
        /// poll with an error.
        /// </summary>
        private const int WEB_POLL_MAX_TRANSIENT_ERRORS = 12;
        /// <summary>
        /// Back-off in seconds after a transient poll failure, and the wait used when a successful
        /// response reports rate_limited.
        /// </summary>
        private const int WEB_POLL_TRANSIENT_WAIT_SECONDS = 10;

        /// <summary>
        /// Segments from the most recent completed poll of each record id, keyed by transcription
        /// id; concurrent because polls for different jobs may run at once.
        /// </summary>
        private readonly ConcurrentDictionary<int, JArray> _segmentsByTranscription =
            new ConcurrentDictionary<int, JArray>();

        public WebTranscriptionService(HttpClient httpClient, AuthService authService)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _authService = authService ?? throw new ArgumentNullException(nameof(authService));
        }

        /// <summary>
        /// Dosyayı masaüstü API anahtarıyla aynı web yükleme servisine gönderir.
        /// </summary>
        public async Task<WebUploadResult> UploadAudioFileViaWebFlow(
            string filePath,
            bool useSpeakerLabels,
            bool useTimeLabels,
            double durationSeconds,
            IProgress<string> progressCallback = null,
            TranscriptionOptions options = null)
        {
            // Any failure, including the not-authenticated check in the header helper, is rethrown
            // as a plain Exception prefixed with the upload step; the original exception stays as
            // InnerException.
            try
            {
                progressCallback?.Report("Dosya yükleniyor...");

                string uploadEndpoint = BuildWebAjaxUrl("upload_audio_desktop.php");
                string desktopCsrfToken = CreateDesktopCsrfToken();

                // The file is streamed from disk rather than read into memory; all three
                // disposables are released after the response has been read.
                using (var fileStream = File.OpenRead(filePath))
                using (var fileContent = new StreamContent(fileStream))
                using (var form = new MultipartFormDataContent())
                {
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    // The multipart file name is the ASCII-safe form, while the unmodified name
                    // goes separately in original_source_name so the server still has it.
                    form.Add(fileContent, "audio_file", ToAsciiSafeFileName(filePath));
                    form.Add(new StringContent(Path.GetFileName(filePath) ?? string.Empty, Encoding.UTF8), "original_source_name");
                    form.Add(new StringContent(useSpeakerLabels ? "1" : "0"), "speaker_labels");
                    form.Add(new StringContent(useTimeLabels ? "1" : "0"), "time_labels");
                    // Invariant culture forces a dot separator, and "0.###" keeps at most three
                    // decimals, so 123.45678 is sent as "123.457" whatever the machine's culture
                    // is.
                    form.Add(new StringContent(durationSeconds.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)), "duration_seconds");
                    // Only an options object with IsAdvanced set selects advanced; a null options
                    // object counts as standard.
                    form.Add(new StringContent(options != null && options.IsAdvanced ? "advanced" : "standard"), "transcription_mode");
                    // The same token goes in the form body here and in the X-Desktop-CSRF header
                    // below, so both carry one value.
                    form.Add(new StringContent(desktopCsrfToken), "csrf_token");

                    var request = new HttpRequestMessage(HttpMethod.Post, uploadEndpoint);
                    AddDesktopBridgeHeaders(request, desktopCsrfToken);
                    request.Content = form;

                    // A dedicated client with a 120-minute timeout is created per upload instead
                    // of using the injected one.
                    using (var uploadClient = new HttpClient { Timeout = TimeSpan.FromMinutes(WEB_UPLOAD_TIMEOUT_MINUTES) })
                    using (var response = await uploadClient.SendAsync(request))
                    {
                        string responseText = await response.Content.ReadAsStringAsync();

                        // A non-success HTTP status is turned into a message by ServerErrorText
                        // before any JSON parsing is tried.
                        if (!response.IsSuccessStatusCode)
                        {
                            throw new Exception(ServerErrorText.FromHttpFailure(response.StatusCode, responseText));
                        }

                        var result = ServerErrorText.ParseJsonOrThrow(responseText);

                        // A missing success field or an unparsed result compares as not true, so
                        // it is treated as a failure just like false.
                        if (result?["success"]?.Value<bool>() != true)
                        {
                            throw new Exception(
                                ServerErrorText.RepairMojibake(result?["message"]?.Value<string>()) ?? "Dosya yükleme başarısız oldu.");
                        }

                        // When the server names no provider, the same default string is used here
                        // and in the start payload.
                        string provider = result?["provider"]?.Value<string>() ?? "gemini_direct";
                        string uploadUrl = result?["upload_url"]?.Value<string>();
                        string tempFileToken = result?["temp_file_token"]?.Value<string>();
                        // The server must return at least one of upload_url or temp_file_token;
                        // either alone is accepted and both are passed on to the start call.
                        if (string.IsNullOrWhiteSpace(uploadUrl) && string.IsNullOrWhiteSpace(tempFileToken))
                        {
                            throw new Exception("Sunucu yükleme yanıtı eksik döndü.");
                        }
                        // DurationSeconds is the server's value, not the durationSeconds argument,
                        // and falls back to 0 when absent.
                        return new WebUploadResult
                        {
                            Provider = provider,
                            UploadUrl = uploadUrl,
                            TempFileToken = tempFileToken,
                            DurationSeconds = result?["duration_seconds"]?.Value<double>() ?? 0
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Dosya yüklenemedi: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Masaüstü API anahtarıyla aynı web döküm akışını başlatır.
        /// </summary>
        public async Task<(string jobId, int transcriptionId)> StartTranscriptionViaWebFlow(
            WebUploadResult uploadResult,
            string fileName,
            bool useSpeakerLabels,
            bool useTimeLabels,
            IProgress<string> progressCallback = null,
            TranscriptionOptions options = null)
        {
            // Expects the result of UploadAudioFileViaWebFlow; a null uploadResult still sends a
            // request, with the default provider, null references and a duration of 0.
            try
            {
                progressCallback?.Report("Döküm başlatılıyor...");

                string startEndpoint = BuildWebAjaxUrl("start_transcription_desktop.php");
                string desktopCsrfToken = CreateDesktopCsrfToken();

                // The JSON body repeats the upload result and labelling flags so the server can
                // start the job without the earlier form data.
                var payload = new JObject
                {
                    ["provider"] = uploadResult?.Provider ?? "gemini_direct",
                    ["upload_url"] = uploadResult?.UploadUrl,
                    ["temp_file_token"] = uploadResult?.TempFileToken,
                    ["duration_seconds"] = uploadResult?.DurationSeconds ?? 0,
                    ["file_name"] = fileName,
                    ["speaker_labels"] = useSpeakerLabels,
                    ["time_labels"] = useTimeLabels,
                    ["csrf_token"] = desktopCsrfToken,
                    ["transcription_mode"] = options != null && options.IsAdvanced ? "advanced" : "standard"
                };

                // Gelişmiş seçenekler — klasik akışa dokunmaz.
                if (options != null)
                {
                    // An expected speaker count is sent only when speaker labels are on; otherwise
                    // it is dropped even if set.
                    if (useSpeakerLabels)
                    {
                        if (options.SpeakersExpected.HasValue)
                        {
                            payload["speakers_expected"] = options.SpeakersExpected.Value;
                        }
                    }
                    // Key terms are sent only in advanced mode and only when the list has at least
                    // one entry.
                    if (options.IsAdvanced && options.Keyterms != null && options.Keyterms.Count > 0)
                    {
                        payload["keyterms"] = new JArray(options.Keyterms);
                    }
                    // The source hash is sent whenever it is present, whatever the mode.
                    if (!string.IsNullOrWhiteSpace(options.SourceSha256))
                    {
                        payload["source_sha256"] = options.SourceSha256;
                    }
                }

                var request = new HttpRequestMessage(HttpMethod.Post, startEndpoint);
                AddDesktopBridgeHeaders(request, desktopCsrfToken);
                request.Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

                // The shared client is used here, so this call is bound by its timeout rather than
                // the upload's.
                var response = await _httpClient.SendAsync(request);
                string responseText = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception(ServerErrorText.FromHttpFailure(response.StatusCode, responseText));
                }

                var result = ServerErrorText.ParseJsonOrThrow(responseText);

                if (result?["success"]?.Value<bool>() != true)
                {
                    throw new Exception(
                        ServerErrorText.RepairMojibake(result?["message"]?.Value<string>()) ?? "Döküm başlatılamadı.");
                }

                string jobId = result?["job_id"]?.Value<string>();
                // A missing transcription_id becomes 0, which the check below rejects along with
                // any negative id.
                int transcriptionId = result?["transcription_id"]?.Value<int>() ?? 0;
                // Both ids are required by the poll call, so a partial response fails here rather
                // than later in the poll loop.
                if (string.IsNullOrWhiteSpace(jobId) || transcriptionId <= 0)
                {
                    throw new Exception("Sunucu döküm başlatma yanıtı eksik döndü.");
                }

                return (jobId, transcriptionId);
            }
            catch (Exception ex)
            {
                throw new Exception("Döküm başlatılamadı: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Masaüstü API anahtarıyla aynı durum uç noktasını sorgular.
        /// </summary>
        /// <param name="cancellationToken">Uzun bekleme döngüsünü istek aralarında iptal etmek için belirteç.</param>
        public async Task<(string text, double duration, double? remainingCredits)> PollForTranscriptionResultViaWebFlow(
            string jobId,
            int transcriptionId,
            IProgress<string> progressCallback = null,
            CancellationToken cancellationToken = default)
        {
            // Loops until a terminal status, a timeout, cancellation or too many consecutive
            // transient errors. With 12 allowed retries and 10 seconds of back-off each, a run of
            // failures gives up on the 13th, after about two minutes of waiting plus request time.
            try
            {
                var pollingTimer = Stopwatch.StartNew();
                // Counts consecutive transient failures; it is reset only when a response arrives
                // with success true.
                int transientErrorCount = 0;
                TimeSpan pollingTimeout = TimeSpan.FromHours(WEB_POLL_TIMEOUT_HOURS);

                while (pollingTimer.Elapsed < pollingTimeout)
                {
                    // Cancellation is checked before each request; the token is also passed to the
                    // request and every delay so a wait ends early.
                    cancellationToken.ThrowIfCancellationRequested();
                    progressCallback?.Report("Ses işleniyor...");

                    // The job id is URL-escaped, and null is sent as empty; the numeric record id
                    // needs no escaping.
                    string endpoint = $"{BuildWebAjaxUrl("check_transcription_desktop.php")}?job_id={Uri.EscapeDataString(jobId ?? string.Empty)}&transcription_id={transcriptionId}";
                    try
                    {
                        using (var request = new HttpRequestMessage(HttpMethod.Get, endpoint))
                        {
                            // No CSRF token is passed, so this GET carries only the bearer and
                            // desktop headers.
                            AddDesktopBridgeHeaders(request);
                            using (var response = await _httpClient.SendAsync(request, cancellationToken))
                            {
                                string statusText = await response.Content.ReadAsStringAsync();

                                if (!response.IsSuccessStatusCode)
                                {
                                    // 408, 429 and 5xx responses are retried after a back-off; any
                                    // other failing status ends the poll at once.
                                    if (IsTransientWebStatus(response.StatusCode))
                                    {
                                        transientErrorCount++;
                                        if (transientErrorCount > WEB_POLL_MAX_TRANSIENT_ERRORS)
                                        {
                                            throw new Exception(
                                                $"Durum servisi art arda {transientErrorCount} kez geçici HTTP hatası döndürdü: {(int)response.StatusCode}.");
                                        }
                                        Console.WriteLine($"Durum servisi HTTP {(int)response.StatusCode} (kayıt {transcriptionId})");
                                        progressCallback?.Report("Sunucu yanıtı gecikti, yeniden deneniyor...");
                                        await Task.Delay(WEB_POLL_TRANSIENT_WAIT_SECONDS * 1000, cancellationToken);
                                        // continue returns to the loop condition, so the overall
                                        // timeout is still checked before the next request.
                                        continue;
                                    }
                                    throw new Exception(ServerErrorText.FromHttpFailure(response.StatusCode, statusText));
                                }

                                var statusResult = ServerErrorText.ParseJsonOrThrow(statusText);

                                // A success-false body is sorted into three cases: a rate-limit
                                // retry, a transient retry, or a final error with the server's
                                // message.
                                if (statusResult?["success"]?.Value<bool>() != true)
                                {
                                    string rateCheck = statusResult?["status"]?.Value<string>();
                                    // A rate_limited status with success false waits 5 seconds and
                                    // retries without adding to the transient counter, so these
                                    // retries are limited only by the overall timeout.
                                    if (string.Equals(rateCheck, "rate_limited", StringComparison.OrdinalIgnoreCase))
                                    {
                                        progressCallback?.Report("Ses işleniyor...");
                                        await Task.Delay(5000, cancellationToken);
                                        continue;
                                    }

                                    // Transient payload errors share the same consecutive counter
                                    // as HTTP and network errors.
                                    if (IsTransientWebPayload(statusResult))
                                    {
                                        transientErrorCount++;
                                        // The error code is only used in the log line and the
                                        // final message; a missing code shows as
                                        // transient_status_error.
                                        string pollErrorCode = statusResult?["code"]?.Value<string>() ?? "transient_status_error";
                                        if (transientErrorCount > WEB_POLL_MAX_TRANSIENT_ERRORS)
                                        {
                                            throw new Exception(
                                                $"Durum servisi art arda {transientErrorCount} kez geçici hata döndürdü " +
                                                $"(Kod: {pollErrorCode}, Kayıt: {transcriptionId}).");
                                        }
                                        Console.WriteLine($"Durum servisi geçici hata: {pollErrorCode} (kayıt {transcriptionId})");
                                        progressCallback?.Report("Sunucu yanıtı gecikti, yeniden deneniyor...");
                                        await Task.Delay(WEB_POLL_TRANSIENT_WAIT_SECONDS * 1000, cancellationToken);
                                        continue;
                                    }

                                    throw new Exception(
                                        ServerErrorText.RepairMojibake(statusResult?["message"]?.Value<string>())
                                        ?? "Durum kontrolü başarısız oldu.");
                                }

                                // A valid status response proves the service is reachable, so
                                // earlier transient failures no longer count toward the limit.
                                transientErrorCount = 0;
                                string status = statusResult?["status"]?.Value<string>() ?? string.Empty;

                                if (status == "completed")
                                {
                                    string text = statusResult?["text"]?.Value<string>() ?? string.Empty;
                                    double duration = statusResult?["audio_duration"]?.Value<double>() ?? 0;
                                    // A missing remaining_credits field and an explicit JSON null
                                    // both give null here; only a real number reaches the credit
                                    // update.
                                    double? remainingCredits = statusResult?["remaining_credits"]?.Type != JTokenType.Null
                                        ? statusResult?["remaining_credits"]?.Value<double>()
                                        : null;

                                    // A completed job with blank text is treated as a failure, so
                                    // callers never receive an empty transcript.
                                    if (string.IsNullOrWhiteSpace(text))
                                    {
                                        throw new Exception("Döküm tamamlandı ancak metin boş döndü.");
                                    }

                                    if (remainingCredits.HasValue)
                                    {
                                        _authService.UpdateUserCredit(remainingCredits.Value);
                                    }

                                    // The segment cache is refreshed on every completion: a
                                    // non-empty array replaces the entry, and anything else
                                    // removes a stale entry for this id.
                                    if (statusResult?["segments"] is JArray segmentArray && segmentArray.Count > 0)
                                    {
                                        _segmentsByTranscription[transcriptionId] = segmentArray;
                                    }
                                    else
                                    {
                                        _segmentsByTranscription.TryRemove(transcriptionId, out _);
                                    }

                                    return (text, duration, remainingCredits);
                                }

                                // Both error and failed end the poll with
                                // TranscriptionJobFailedException, which the outer catch rethrows
                                // unwrapped so callers can tell a failed job from a transport
                                // problem.
                                if (status == "error" || status == "failed")
                                {
                                    string errorCode = statusResult?["code"]?.Value<string>();
                                    // The error field is preferred over message as the failure
                                    // detail.
                                    string errorDetail =
                                        statusResult?["error"]?.Value<string>()
                                        ?? statusResult?["message"]?.Value<string>();
                                    throw new TranscriptionJobFailedException(
                                        ServerErrorText.ForFailedJob(errorCode, errorDetail));
                                }

                                // Any other status, such as a pending one, waits 5 seconds;
                                // rate_limited reported with success true waits 10.
                                int waitSeconds = status == "rate_limited" ? WEB_POLL_TRANSIENT_WAIT_SECONDS : POLL_WAIT_SECONDS;
                                await Task.Delay(waitSeconds * 1000, cancellationToken);
                            }
                        }
                    }
                    catch (TaskCanceledException taskCanceledEx) when (!cancellationToken.IsCancellationRequested)
                    {
                        // The filter matches only when the caller has not cancelled, so this
                        // branch handles an HTTP client timeout, which is counted and retried like
                        // other transient errors.
                        transientErrorCount++;
                        if (transientErrorCount > WEB_POLL_MAX_TRANSIENT_ERRORS)
                        {
                            throw new Exception(
                                $"Durum servisi art arda {transientErrorCount} kez zaman aşımına uğradı.",
                                taskCanceledEx);
                        }
                        progressCallback?.Report("Durum kontrolü zaman aşımına uğradı. Yeniden deneniyor...");
                        await Task.Delay(WEB_POLL_TRANSIENT_WAIT_SECONDS * 1000, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        // A real cancellation from the caller's token is rethrown unchanged,
                        // without being counted as a transient error.
                        throw;
                    }
                    catch (InvalidServerResponseException)
                    {
                        // A response that could not be treated as valid is counted and retried
                        // rather than ending the poll.
                        transientErrorCount++;
                        if (transientErrorCount > WEB_POLL_MAX_TRANSIENT_ERRORS)
                        {
                            throw new Exception(
                                $"Durum servisi art arda {transientErrorCount} kez beklenmeyen yanıt döndürdü.");
                        }
                        progressCallback?.Report("Sunucudan beklenmeyen yanıt alındı. Durum kontrolü yeniden deneniyor...");
                        await Task.Delay(WEB_POLL_TRANSIENT_WAIT_SECONDS * 1000, cancellationToken);
                    }
                    catch (HttpRequestException httpEx)
                    {
                        // Network-level failures such as a refused connection are retried under
                        // the same consecutive limit.
                        transientErrorCount++;
                        if (transientErrorCount > WEB_POLL_MAX_TRANSIENT_ERRORS)
                        {
                            throw new Exception(
                                $"Durum servisine art arda {transientErrorCount} kez ulaşılamadı: {httpEx.Message}",
                                httpEx);
                        }
                        progressCallback?.Report("Geçici bağlantı hatası oluştu. Durum kontrolü yeniden deneniyor...");
                        await Task.Delay(WEB_POLL_TRANSIENT_WAIT_SECONDS * 1000, cancellationToken);
                    }
                }

                // Reached only when the loop condition fails, after three hours without a terminal
                // status.
                throw new Exception($"{WEB_POLL_TIMEOUT_HOURS} saat içinde sonuç alınamadı. İşlem sunucuda sürüyor olabilir; sonucu web sitesindeki Geçmiş sayfasından kontrol edin.");
            }
            catch (OperationCanceledException)
            {
                // Cancellation and job failure pass through with their own types; everything else
                // is wrapped with the completion prefix.
                throw;
            }
            catch (TranscriptionJobFailedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new Exception("Döküm tamamlanamadı: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Son tamamlanan döküm için web tarafından üretilen zaman damgalı segmentleri döndürür.
        /// </summary>
        public JArray GetTranscriptSegments(int transcriptionId)
        {
            // Returns the array stored by the last completed poll for this id, or null when none
            // was stored or the last completion had no segments.
            return _segmentsByTranscription.TryGetValue(transcriptionId, out var segments) ? segments : null;
        }

        /// <summary>
        /// Masaüstü anahtarı ile bir web JSON uç noktasını çağırır.
        /// </summary>
        public async Task<JObject> PostDesktopJsonAsync(string endpoint, JObject payload, TimeSpan? timeout = null)
        {
            // Posts any endpoint under the ajax path and returns the parsed body without checking
            // its success field, so callers must inspect it themselves.
            string desktopCsrfToken = CreateDesktopCsrfToken();
            payload = payload ?? new JObject();
            // The token is written into the caller's JObject, so a payload object passed in is
            // changed by this call.
            payload["csrf_token"] = desktopCsrfToken;

            using (var request = new HttpRequestMessage(HttpMethod.Post, BuildWebAjaxUrl(endpoint)))
            {
                AddDesktopBridgeHeaders(request, desktopCsrfToken);
                request.Content = new StringContent(payload.ToString(Formatting.None), Encoding.UTF8, "application/json");
                // The timeout defaults to five minutes and is enforced by cancelling the send, so
                // it surfaces as a cancellation exception rather than a wrapped error.
                using (var cts = new CancellationTokenSource(timeout ?? TimeSpan.FromMinutes(5)))
                using (var response = await _httpClient.SendAsync(request, cts.Token))
                {
                    string responseText = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception(ServerErrorText.FromHttpFailure(response.StatusCode, responseText));
                    }
                    // Unlike the flow methods, errors here are not wrapped with a step prefix.
                    return ServerErrorText.ParseJsonOrThrow(responseText);
                }
            }
        }

        /// <summary>
        /// Segment içindeki konuşmacı adlarını yeniden adlandırır.
        /// renames: "A" -> "Konuşmacı 1" gibi eşlemeler.
        /// </summary>
        public Task<JObject> RenameSpeakersAsync(int transcriptionId, IDictionary<string, string> renames)
        {
            // Each mapping becomes a from/to object; for example, A mapped to Speaker 1 is sent as
            // from A, to Speaker 1.
            var list = new JArray();
            foreach (var kv in renames)
            {
                list.Add(new JObject { ["from"] = kv.Key, ["to"] = kv.Value });
            }
            var payload = new JObject
            {
                ["transcription_id"] = transcriptionId,
                ["renames"] = list
            };
            // The rename call is limited to one minute, and the raw server result is returned to
            // the caller.
            return PostDesktopJsonAsync("rename_speakers_desktop.php", payload, TimeSpan.FromMinutes(1));
        }

        /// <summary>
        /// Kullanıcının masaüstü uygulamasında düzenlediği dökümü aynı transcription kaydına kaydeder.
        /// </summary>
        public async Task SaveEditedTranscriptionViaWebFlow(int transcriptionId, string editedText)
        {
            // Sends the edited text for an existing record id; nothing is returned, and any
            // failure is wrapped with the save prefix.
            try
            {
                string desktopCsrfToken = CreateDesktopCsrfToken();
                string endpoint = BuildWebAjaxUrl("save_edited_transcription_desktop.php");

                // The anonymous object serializes to JSON with these exact property names.
                var payload = new
                {
                    transcription_id = transcriptionId,
                    text = editedText,
                    csrf_token = desktopCsrfToken
                };

                var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
                AddDesktopBridgeHeaders(request, desktopCsrfToken);
                request.Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

                var response = await _httpClient.SendAsync(request);
                string responseText = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception(ServerErrorText.FromHttpFailure(response.StatusCode, responseText));
                }

                var result = ServerErrorText.ParseJsonOrThrow(responseText);

                // A response with HTTP success but without success true still counts as a failed
                // save.
                if (result?["success"]?.Value<bool>() != true)
                {
                    throw new Exception(
                        ServerErrorText.RepairMojibake(result?["message"]?.Value<string>())
                        ?? "Düzenlenmiş metin kaydedilemedi.");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Düzenlenmiş metin kaydedilemedi: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Web tarafının sunucuya kaydedebildiği ASCII güvenli dosya adını üretir.
        /// </summary>
        public static string ToAsciiSafeFileName(string filePath)
        {
            // Builds a name of ASCII letters, digits, hyphen, underscore and dot, capped at 80
            // characters. For example, "Görüşme kaydı 2.WAV" becomes "Gorusme_kaydi_2.wav".
            string baseName = Path.GetFileNameWithoutExtension(filePath) ?? string.Empty;
            // The extension is lowercased before validation, so .WAV is kept as .wav.
            string extension = (Path.GetExtension(filePath) ?? string.Empty).ToLowerInvariant();
            var builder = new StringBuilder(baseName.Length);

            foreach (char ch in baseName)
            {
                // The two strings are paired by position: each Turkish letter in the first maps to
                // the ASCII letter at the same index in the second.
                int index = "çÇğĞıİöÖşŞüÜ".IndexOf(ch);
                char mapped = index >= 0 ? "cCgGiIoOsSuU"[index] : ch;
                bool safe = (mapped >= 'a' && mapped <= 'z')
                    || (mapped >= 'A' && mapped <= 'Z')
                    || (mapped >= '0' && mapped <= '9')
                    || mapped == '-' || mapped == '_' || mapped == '.';
                // Any character that is still unsafe after mapping, such as a space or bracket,
                // becomes an underscore.
                builder.Append(safe ? mapped : '_');
            }

            // Runs of underscores collapse to one, and leading or trailing underscores and dots
            // are trimmed, so a base name of "@@@" becomes "___", then "_", then empty.
            string safeName = Regex.Replace(builder.ToString(), "_{2,}", "_").Trim('_', '.');
            // The cut happens after trimming, so a truncated name may end with an underscore or
            // dot.
            if (safeName.Length > 80)
            {
                safeName = safeName.Substring(0, 80);
            }
            // An empty result, as in the "@@@" case, falls back to "audio".
            if (safeName.Length == 0)
            {
                safeName = "audio";
            }

            // Only an extension of one to five lowercase letters or digits is kept; an empty or
            // longer one, such as .opusx1, is replaced with .mp3.
            bool safeExtension = Regex.IsMatch(extension, @"^\.[a-z0-9]{1,5}$");
            return safeName + (safeExtension ? extension : ".mp3");
        }

        /// <summary>
        /// Masaüstü uygulamasına gömülü web asset ve bridge isteklerinin doğru adrese gitmesini sağlar.
        /// </summary>
        private string BuildWebAjaxUrl(string relativePath)
        {
            // Slashes are trimmed on both sides so the join yields a single slash; for example, a
            // base of "X/" and a path of "/a.php" give "X/ajax/a.php". A null base gives a URL
            // that starts with "/ajax/".
            string baseUrl = Config.WebBaseUrl?.TrimEnd('/') ?? string.Empty;
            string path = relativePath?.TrimStart('/') ?? string.Empty;
            return baseUrl + "/ajax/" + path;
        }

        /// <summary>
        /// Token üretirken çıkan muhtemel hataların istek adımında tutarlı yakalanması için ayrı metot.
        /// </summary>
        private string CreateDesktopCsrfToken()
        {
            // A new GUID in "N" format, which is 32 hex digits with no hyphens, is created for
            // each request.
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Web tarafı api_key ve session fallback'lerini destekler; masaüstü istemciler Bearer + iz başlığı gönderir.
        /// </summary>
        private void AddDesktopBridgeHeaders(HttpRequestMessage request, string desktopCsrfToken = null)
        {
            // Throws before any header is set when no one is signed in, so no request is sent
            // without a token.
            if (!_authService.IsAuthenticated)
            {
                throw new Exception("Oturum açılmamış");
            }

            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _authService.Token);
            request.Headers.Add("X-Desktop-Client", "CytaNor");
            // The reported version falls back from the product version to VersionInfo, then to the
            // text unknown.
            request.Headers.Add("X-App-Version", System.Windows.Forms.Application.ProductVersion ?? VersionInfo.CurrentVersion ?? "unknown");
            // Only POST calls pass a token; the status poll sends none, so it has no CSRF header.
            if (!string.IsNullOrWhiteSpace(desktopCsrfToken))
            {
                request.Headers.Add("X-Desktop-CSRF", desktopCsrfToken);
            }
        }

        /// <summary>
        /// Classifies HTTP statuses that the poll loop retries instead of failing at once.
        /// </summary>
        private static bool IsTransientWebStatus(HttpStatusCode statusCode)
        {
            int code = (int)statusCode;
            // 408 and 429, and every status of 500 or above, count as transient; other 4xx codes
            // such as 401 or 404 do not.
            return code == 429 || code == 408 || code >= 500;
        }

        /// <summary>
        /// Decides whether a success-false status body is worth retrying, based on its code, status
        /// or message.
        /// </summary>
        private static bool IsTransientWebPayload(JObject result)
        {
            // A body that did not parse to an object is never treated as transient here.
            if (result == null)
            {
                return false;
            }

            string code = result["code"]?.Value<string>() ?? string.Empty;
            string status = result["status"]?.Value<string>() ?? string.Empty;
            string message = result["message"]?.Value<string>() ?? string.Empty;

            // Codes and statuses are compared case-insensitively, and the message is matched as a
            // case-insensitive substring. In the poll loop a rate_limited status is already
            // handled before this call.
            return string.Equals(code, "transcription_status_error", StringComparison.OrdinalIgnoreCase)
                || string.Equals(code, "provider_rate_limited", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "rate_limited", StringComparison.OrdinalIgnoreCase)
                || message.IndexOf("durumu kontrol edilirken bir hata", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
