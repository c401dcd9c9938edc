/*
 * Uploads a local audio file to AssemblyAI, asks for a Turkish transcript of it, then polls until
 * the transcript is ready and formats it as text. The three async methods are called in order:
 * UploadAudioFile returns an upload URL, RequestTranscription sends that URL and returns a
 * transcript id, and PollForTranscriptionResult appends the id to the transcript endpoint. Every
 * request carries the API key in an authorization header. Uploads use a short-lived client with a
 * longer timeout, while the other requests use the injected client. ProcessCompletedTranscript
 * turns the finished JSON into plain, speaker-labelled or sentence-timestamped text paired with
 * the audio duration.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CytaNor.Services.Api
{
    /// <summary>
    /// AssemblyAI API'si ile ses tanıma hizmeti
    /// </summary>
    public class AssemblyAiService
    {
        /// <summary>
        /// Injected client used for the transcript request and every poll; this class never
        /// disposes it.
        /// </summary>
        private readonly HttpClient _httpClient;
        private const string ASSEMBLYAI_UPLOAD_ENDPOINT = "https://api.assemblyai.com/v2/upload";
        private const string ASSEMBLYAI_TRANSCRIPT_ENDPOINT = "https://api.assemblyai.com/v2/transcript";
        /// <summary>
        /// In seconds, and applied only to the dedicated upload client, not to _httpClient.
        /// </summary>
        private const int UPLOAD_TIMEOUT = 180; // 3 minutes
        /// <summary>
        /// 180 attempts with a 5-second wait each gives about 15 minutes of waiting, plus request
        /// time. Both the normal wait and the retry after an error count as attempts.
        /// </summary>
        private const int POLL_MAX_ATTEMPTS = 180; // 15 minutes polling (5s spacing)
        private const int POLL_WAIT_SECONDS = 5;

        /// <summary>
        /// AssemblyAiService sınıfının constructor'ı
        /// </summary>
        /// <param name="httpClient">HTTP istekleri için istemci</param>
        public AssemblyAiService(HttpClient httpClient)
        {
            // Rejecting null here makes a missing client fail at construction instead of at the
            // first SendAsync.
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        }

        /// <summary>
        /// Ses dosyasını AssemblyAI sunucularına yükler
        /// </summary>
        public async Task<string> UploadAudioFile(string apiKey, string filePath, IProgress<string> progressCallback = null)
        {
            try
            {
                // The progress reporter is optional, and the null-conditional call skips reporting
                // when none is given.
                progressCallback?.Report("Dosya işleniyor...");

                // The file is opened for reading and wrapped as the request body. A missing or
                // locked file throws here and is rewrapped by the catch below.
                using (var fileStream = File.OpenRead(filePath))
                using (var fileContent = new StreamContent(fileStream))
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, ASSEMBLYAI_UPLOAD_ENDPOINT);
                    request.Headers.Add("authorization", apiKey);
                    request.Content = fileContent;

                    // Uzatılmış timeout ile ayrı bir istemci kullan
                    using (var uploadClient = new HttpClient())
                    {
                        // When this 180-second limit is exceeded, SendAsync throws and the catch
                        // below reports only that exception's message.
                        uploadClient.Timeout = TimeSpan.FromSeconds(UPLOAD_TIMEOUT);

                        var response = await uploadClient.SendAsync(request);

                        if (!response.IsSuccessStatusCode)
                        {
                            var errorContent = await response.Content.ReadAsStringAsync();
                            // The server's error body is kept in the message so the caller can see
                            // why the upload was rejected.
                            throw new Exception($"Yükleme hatası: HTTP {response.StatusCode} - {errorContent}");
                        }

                        var responseBody = await response.Content.ReadAsStringAsync();
                        // The body is parsed as dynamic JSON, and upload_url is bound at runtime
                        // and converted to the string return value.
                        dynamic result = JsonConvert.DeserializeObject(responseBody);
                        return result.upload_url;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message survives the rewrap. An HTTP failure therefore reads "Dosya
                // işleme hatası: Yükleme hatası: HTTP ...".
                throw new Exception("Dosya işleme hatası: " + ex.Message);
            }
        }

        /// <summary>
        /// AssemblyAI'dan transkripsiyon talep eder
        /// </summary>
        public async Task<string> RequestTranscription(string apiKey, string audioUrl, bool useSpeakerLabels, bool useTimeLabels = false, IProgress<string> progressCallback = null)
        {
            try
            {
                progressCallback?.Report("Çeviri isteği gönderiliyor...");

                // The JSON body has exactly three fields, and the language is always Turkish. Only
                // useSpeakerLabels from the parameters affects the request.
                var requestData = new
                {
                    audio_url = audioUrl,
                    language_code = "tr", // Türkçe olarak ayarlama
                    speaker_labels = useSpeakerLabels
                };

                var json = JsonConvert.SerializeObject(requestData);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var request = new HttpRequestMessage(HttpMethod.Post, ASSEMBLYAI_TRANSCRIPT_ENDPOINT);
                request.Headers.Add("authorization", apiKey);
                request.Content = content;

                // Uses the shared client, so the timeout is whatever that client was configured
                // with.
                var response = await _httpClient.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    throw new Exception($"Ses çeviri isteği hatası: HTTP {response.StatusCode} - {errorContent}");
                }

                var responseBody = await response.Content.ReadAsStringAsync();
                dynamic result = JsonConvert.DeserializeObject(responseBody);
                // This id is the transcriptId that PollForTranscriptionResult expects.
                return result.id; // Transkripsiyon kimliğini döndür
            }
            catch (Exception ex)
            {
                // Messages nest: a failed HTTP call surfaces as "Ses çeviri isteği hatası: Ses
                // çeviri isteği hatası: HTTP ...".
                throw new Exception("Ses çeviri isteği hatası: " + ex.Message);
            }
        }

        /// <summary>
        /// Transkripsiyon tamamlanana veya zaman aşımı olana kadar AssemblyAI'ı yoklar
        /// </summary>
        public async Task<(string text, double duration)> PollForTranscriptionResult(
            string apiKey,
            string transcriptId,
            bool useSpeakerLabels,
            bool useTimeLabels = false,
            IProgress<string> progressCallback = null,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // For an id of "abc", the polling endpoint becomes .../v2/transcript/abc.
                string pollingEndpoint = ASSEMBLYAI_TRANSCRIPT_ENDPOINT + "/" + transcriptId;
                int pollingAttempts = 0;

                // The loop stops after 180 counted attempts or on cancellation. If cancellation is
                // noticed here rather than inside an awaited call, control falls through to the
                // timeout exception below.
                while (pollingAttempts < POLL_MAX_ATTEMPTS && !cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        progressCallback?.Report("Ses dosyası işleniyor...");

                        var request = new HttpRequestMessage(HttpMethod.Get, pollingEndpoint);
                        request.Headers.Add("authorization", apiKey);

                        // Passing the token lets cancellation abort an in-flight request.
                        var response = await _httpClient.SendAsync(request, cancellationToken);

                        if (!response.IsSuccessStatusCode)
                        {
                            var errorContent = await response.Content.ReadAsStringAsync();
                            // This throw is inside the inner try, so the filtered catch below logs
                            // it and retries after a wait instead of ending the poll.
                            throw new Exception($"Sonuç kontrol hatası: HTTP {response.StatusCode} - {errorContent}");
                        }

                        var responseBody = await response.Content.ReadAsStringAsync();
                        var result = JsonConvert.DeserializeObject<dynamic>(responseBody);

                        // The status string is checked against completed, error, queued and
                        // processing.
                        string status = result.status;
                        var error = result.error;

                        // Hata varsa istisna ver
                        if (error != null)
                        {
                            // Like every non-cancellation throw in this block, this is caught by
                            // the filtered catch, logged and retried. It reaches the caller only
                            // as the timeout message once attempts run out.
                            throw new Exception(string.Format("Uygulama hatası: {0}", error));
                        }

                        // Tamamlandıysa metni dön
                        if (status == "completed")
                        {
                            // This is the only successful exit. If formatting throws, that error
                            // is also caught below and the poll is repeated.
                            return ProcessCompletedTranscript(result, useSpeakerLabels, useTimeLabels);
                        }
                        else if (status == "error")
                        {
                            throw new Exception(string.Format("Çeviri hatası: {0}", result.error));
                        }
                        else if (status == "queued" || status == "processing")
                        {
                            // Devam eden operasyon, biraz bekle ve tekrar dene
                            await Task.Delay(POLL_WAIT_SECONDS * 1000, cancellationToken);
                            // The counter moves only after the 5-second wait, so each attempt
                            // costs roughly that long.
                            pollingAttempts++;
                        }
                        else
                        {
                            // Beklenmeyen durum
                            throw new Exception("Bilinmeyen transkripsiyon durumu: " + status);
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        // TaskCanceledException derives from OperationCanceledException, so it
                        // must be caught first. Neither is matched by the filtered catch, so both
                        // leave the loop and reach the outer catch.
                        throw new Exception("İşlem kullanıcı tarafından iptal edildi");
                    }
                    catch (OperationCanceledException)
                    {
                        // Both cancellation kinds produce the same message, which the outer catch
                        // prefixes.
                        throw new Exception("İşlem kullanıcı tarafından iptal edildi");
                    }
                    catch (Exception ex) when (!(ex is TaskCanceledException) && !(ex is OperationCanceledException))
                    {
                        // İptal edilmeyen diğer hatalar için bekle ve tekrar dene
                        Console.WriteLine("Polling hatası, yeniden deneniyor: " + ex.Message);
                        // If the token is cancelled during this wait, the exception is raised
                        // inside a catch block. Sibling catch clauses cannot handle it, so it goes
                        // straight to the outer catch with the framework's own cancellation
                        // message.
                        await Task.Delay(POLL_WAIT_SECONDS * 1000, cancellationToken);
                        pollingAttempts++;
                    }
                }

                // Maksimum deneme sayısına ulaşıldıysa zaman aşımı hatası
                throw new Exception($"Transkripsiyon zaman aşımı: {POLL_MAX_ATTEMPTS} deneme sonra sonuç alınamadı.");
            }
            catch (Exception ex)
            {
                // A user cancellation surfaces as "Transkripsiyon sonucu alınamadı: İşlem
                // kullanıcı tarafından iptal edildi".
                throw new Exception("Transkripsiyon sonucu alınamadı: " + ex.Message);
            }
        }

        /// <summary>
        /// Tamamlanan transkripsiyon sonucunu işleme
        /// </summary>
        public (string text, double duration) ProcessCompletedTranscript(dynamic transcript, bool useSpeakerLabels, bool useTimeLabels = false)
        {
            try
            {
                // All three branches return this value. If audio_duration is absent or null, the
                // cast throws and the catch at the end rewraps it.
                double audioDuration = (double)transcript.audio_duration;

                // Konuşmacı etiketleri varsa
                if (useSpeakerLabels && transcript.utterances != null)
                {
                    // Holds one line per utterance, in the order the API returns them.
                    StringBuilder resultBuilder = new StringBuilder();

                    foreach (var utterance in transcript.utterances)
                    {
                        // Konuşmacı tanıma - string veya int olabilir
                        string speakerRaw = utterance.speaker.ToString();
                        string speaker;

                        // ASSEMBLYAI'DAN GELEN KONUŞMACI ETİKETLERİNİ İŞLE
                        int speakerNumber;
                        // Numeric speaker ids are used directly, so "2" becomes "Şahıs 2".
                        if (int.TryParse(speakerRaw, out speakerNumber))
                        {
                            // Direkt sayı olarak geliyorsa (1, 2, 3, ...)
                            speaker = $"Şahıs {speakerNumber}";
                        }
                        else if (speakerRaw.Length == 1 && char.IsLetter(speakerRaw[0]))
                        {
                            // Harf olarak geliyorsa (A, B, C, ...) sayıya çevir
                            speakerNumber = (speakerRaw.ToUpper()[0] - 'A') + 1;
                            // A single letter maps to its position in the alphabet,
                            // case-insensitively. For example, "B" gives 'B' - 'A' + 1 = 2, and
                            // "c" gives 3.
                            speaker = $"Şahıs {speakerNumber}";
                        }
                        else
                        {
                            // Diğer durumlar - olduğu gibi bırak
                            speaker = $"Şahıs {speakerRaw}";
                        }

                        // Zaman etiketleri istenirse hh:mm:ss formatında başlangıç ve bitiş zamanlarını ekle
                        if (useTimeLabels)
                        {
                            // Times arrive in milliseconds. For example, 65500 ms is 65.5 s, which
                            // the hh:mm:ss format shows as 00:01:05 with the fraction dropped.
                            double startTime = (double)utterance.start / 1000; // ms'den sn'ye
                            double endTime = (double)utterance.end / 1000; // ms'den sn'ye
                            string startFormatted = TimeSpan.FromSeconds(startTime).ToString(@"hh\:mm\:ss");
                            string endFormatted = TimeSpan.FromSeconds(endTime).ToString(@"hh\:mm\:ss");
                            resultBuilder.AppendLine($"[{startFormatted} - {endFormatted}] {speaker}: {utterance.text}");
                        }
                        else
                        {
                            resultBuilder.AppendLine($"{speaker}: {utterance.text}");
                        }
                    }

                    // Trim removes the newline that the last AppendLine leaves behind.
                    return (resultBuilder.ToString().Trim(), audioDuration);
                }
                else if (useTimeLabels && transcript.words != null)
                {
                    // Zaman etiketleri (zaman damgaları)
                    StringBuilder resultBuilder = new StringBuilder();

                    // Tracks the sentence being built: its start time, its words, and whether a
                    // first word has set that start.
                    double startTime = 0;
                    StringBuilder sentenceBuilder = new StringBuilder();
                    bool sentenceStarted = false;

                    foreach (var word in transcript.words)
                    {
                        double wordStart = (double)word.start / 1000;

                        if (!sentenceStarted)
                        {
                            startTime = wordStart;
                            sentenceStarted = true;
                        }

                        string wordText = word.text.ToString();
                        sentenceBuilder.Append(wordText + " ");

                        // A word ending in a period, question mark or exclamation mark closes the
                        // sentence. For example, "Merhaba" (0 ms) and "dünya." (900 ms end) become
                        // "[00:00:00 - 00:00:00] Merhaba dünya.", and the state resets for the
                        // next word.
                        if (wordText.EndsWith(".") || wordText.EndsWith("?") || wordText.EndsWith("!"))
                        {
                            double endTime = (double)word.end / 1000;
                            string startFormatted = TimeSpan.FromSeconds(startTime).ToString(@"hh\:mm\:ss");
                            string endFormatted = TimeSpan.FromSeconds(endTime).ToString(@"hh\:mm\:ss");

                            resultBuilder.AppendLine($"[{startFormatted} - {endFormatted}] {sentenceBuilder.ToString().Trim()}");
                            sentenceBuilder.Clear();
                            sentenceStarted = false;
                        }
                    }

                    // Trailing words without ending punctuation are flushed as a final line,
                    // ending at the last word's end time.
                    if (sentenceBuilder.Length > 0 && sentenceStarted)
                    {
                        double lastWordEnd = 0;

                        if (transcript.words.Count > 0)
                        {
                            lastWordEnd = (double)transcript.words[transcript.words.Count - 1].end / 1000;
                        }

                        string endFormatted = TimeSpan.FromSeconds(lastWordEnd).ToString(@"hh\:mm\:ss");
                        string startFormatted = TimeSpan.FromSeconds(startTime).ToString(@"hh\:mm\:ss");

                        resultBuilder.AppendLine($"[{startFormatted} - {endFormatted}] {sentenceBuilder.ToString().Trim()}");
                    }

                    return (resultBuilder.ToString().Trim(), audioDuration);
                }
                else
                {
                    // Standart çevriyi noktalamalarla birlikte döndür (konuşmacı veya zaman etiketleri olmadan)
                    var resultText = transcript.text ?? string.Empty;
                    // This branch also covers a request for speaker labels when no utterances came
                    // back. A null text becomes an empty string before trimming.
                    return (resultText.ToString().Trim(), audioDuration);
                }
            }
            catch (Exception ex)
            {
                // Rewraps formatting failures. Inside polling, the caught error becomes a retry
                // rather than a direct failure.
                throw new Exception("Çeviri sonucu işlenirken hata: " + ex.Message);
            }
        }
    }
}
