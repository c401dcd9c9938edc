/*
 * Acts as a single entry point for the WebAPI: the constructor builds a set of sub-services that
 * share one static HttpClient with a 30-second timeout, and each public method forwards its
 * arguments unchanged to one of them. The sub-services that take an AuthService all get the same
 * Auth instance, so they share its login state. AssemblyAi gets neither the base URL nor Auth, so
 * its callers pass an API key on every call. The web transcription methods are meant to run in
 * sequence, each feeding its result into the next.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using CytaNor.Services.Api;

namespace CytaNor
{
    /// <summary>
    /// Exception type with the two usual constructors, one of which keeps an inner exception as the
    /// cause.
    /// </summary>
    public class ApiException : Exception
    {
        public ApiException(string message) : base(message)
        {
        }

        public ApiException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// WebAPI ile iletişim sağlayan istemci sınıfı
    /// </summary>
    public class ApiClient
    {
        // Paylaşımlı static HttpClient - socket exhaustion önler
        private static readonly HttpClient _sharedHttpClient = new()
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
        /// <summary>
        /// Holds the base URL after the constructor has removed one trailing slash.
        /// </summary>
        private readonly string _baseUrl;

        // Sub-services
        public AuthService Auth { get; }
        public CreditService Credits { get; }
        public WebTranscriptionService WebTranscription { get; }
        public AssemblyAiService AssemblyAi { get; }
        public UpdateService Updates { get; }
        public HistoryService History { get; }

        public ApiClient(string baseUrl = null)
        {
            // A null, empty or whitespace-only argument falls back to Config.ApiBaseUrl.
            _baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? Config.ApiBaseUrl : baseUrl;
            // Only one slash is removed, so "host/api/" becomes "host/api" but "host/api//"
            // becomes "host/api/".
            if (_baseUrl.EndsWith("/"))
                _baseUrl = _baseUrl.Remove(_baseUrl.Length - 1);

            // Initialize sub-services
            Auth = new AuthService(_sharedHttpClient, _baseUrl);
            // Auth has to be created before this line and the ones below, because those services
            // receive the Auth instance.
            Credits = new CreditService(_sharedHttpClient, _baseUrl, Auth);
            // No base URL is passed here, unlike the Credits, Updates and History services.
            WebTranscription = new WebTranscriptionService(_sharedHttpClient, Auth);
            // Built with only the shared client, so this service has no access to the login state.
            AssemblyAi = new AssemblyAiService(_sharedHttpClient);
            Updates = new UpdateService(_sharedHttpClient, _baseUrl, Auth);
            History = new HistoryService(_sharedHttpClient, _baseUrl, Auth);

            Console.WriteLine($"API İstemcisi başlatıldı. API URL: {_baseUrl}");
        }

        // ==================== AUTH METODLARI ====================

        public Task<dynamic> Login(string email, string password)
            => Auth.Login(email, password);

        public (bool IsValid, bool IsVerified) CheckToken()
            => Auth.CheckToken();

        public void ClearAuthInfo()
            => Auth.ClearAuthInfo();

        public Task<string> GetApiKey()
            => Auth.GetApiKey();

        public string GetAutoLoginUrl(string page = null)
            => Auth.GetAutoLoginUrl(page);

        public string GetUserEmail()
            => Auth.GetUserEmail();

        /// <summary>
        /// Uses null-conditional access on UserData and falls back to a JToken holding 0. A missing
        /// UserData and a null lookup result therefore both give zero credit instead of null.
        /// </summary>
        public object GetUserCredit()
            => Auth.UserData?["credit_minutes"] ?? (JToken)0;

        // ==================== KREDİ METODLARI ====================

        public Task<(double credit, string status)> GetCreditInfo()
            => Credits.GetCreditInfo();

        public Task<(bool isSufficient, string message, double currentCredit, double requiredCredit)> CheckSufficientCredit(double duration)
            => Credits.CheckSufficientCredit(duration);

        public Task<(bool success, string message, double remainingCredit)> DeductCreditBeforeTranscription(double duration, string fileName)
            => Credits.DeductCreditBeforeTranscription(duration, fileName);

        public Task<dynamic> SaveTranscriptionToApi(string text, double duration, string fileName, int speakerCount = 0)
            => Credits.SaveTranscriptionToApi(text, duration, fileName, speakerCount);

        // ==================== WEB TRANSCRIPTION METODLARI ====================

        public Task<WebUploadResult> UploadAudioFileViaWebFlow(
            string filePath,
            bool useSpeakerLabels,
            bool useTimeLabels,
            double durationSeconds,
            IProgress<string> progressCallback = null,
            TranscriptionOptions options = null)
            => WebTranscription.UploadAudioFileViaWebFlow(filePath, useSpeakerLabels, useTimeLabels, durationSeconds, progressCallback, options);

        /// <summary>
        /// Takes the WebUploadResult returned by UploadAudioFileViaWebFlow and returns the jobId
        /// and transcriptionId that the polling method needs.
        /// </summary>
        public Task<(string jobId, int transcriptionId)> StartTranscriptionViaWebFlow(
            WebUploadResult uploadResult,
            string fileName,
            bool useSpeakerLabels,
            bool useTimeLabels,
            IProgress<string> progressCallback = null,
            TranscriptionOptions options = null)
            => WebTranscription.StartTranscriptionViaWebFlow(uploadResult, fileName, useSpeakerLabels, useTimeLabels, progressCallback, options);

        /// <summary>
        /// Polling stops when cancellationToken is cancelled, as far as the service honours it. The
        /// returned aiRemainingMinutes is nullable, so callers must handle a missing value.
        /// </summary>
        public Task<(string transcriptText, double duration, double? aiRemainingMinutes)> PollForTranscriptionResultViaWebFlow(
            string jobId,
            int transcriptionId,
            IProgress<string> progressCallback = null,
            CancellationToken cancellationToken = default)
            => WebTranscription.PollForTranscriptionResultViaWebFlow(jobId, transcriptionId, progressCallback, cancellationToken);

        /// <summary>
        /// Uses the transcriptionId from StartTranscriptionViaWebFlow to find the record to
        /// overwrite.
        /// </summary>
        public Task SaveEditedTranscriptionViaWebFlow(int transcriptionId, string editedText)
            => WebTranscription.SaveEditedTranscriptionViaWebFlow(transcriptionId, editedText);

        // ==================== ASSEMBLY AI METODLARI ====================

        public Task<string> UploadAudioFile(string apiKey, string filePath, IProgress<string> progressCallback = null)
            => AssemblyAi.UploadAudioFile(apiKey, filePath, progressCallback);

        /// <summary>
        /// Each call takes apiKey explicitly, because the AssemblyAi service was built without
        /// Auth.
        /// </summary>
        public Task<string> RequestTranscription(string apiKey, string audioUrl, bool useSpeakerLabels, bool useTimeLabels = false, IProgress<string> progressCallback = null)
            => AssemblyAi.RequestTranscription(apiKey, audioUrl, useSpeakerLabels, useTimeLabels, progressCallback);

        public Task<(string transcriptText, double duration)> PollForTranscriptionResult(
            string apiKey,
            string transcriptId,
            bool useSpeakerLabels,
            bool useTimeLabels = false,
            IProgress<string> progressCallback = null,
            CancellationToken cancellationToken = default)
            => AssemblyAi.PollForTranscriptionResult(apiKey, transcriptId, useSpeakerLabels, useTimeLabels, progressCallback, cancellationToken);

        /// <summary>
        /// Synchronous, and it takes a dynamic transcript object. The useSpeakerLabels and
        /// useTimeLabels flags are passed to the service as given.
        /// </summary>
        public (string Text, double Duration) ProcessCompletedTranscript(dynamic transcript, bool useSpeakerLabels, bool useTimeLabels = false)
            => AssemblyAi.ProcessCompletedTranscript(transcript, useSpeakerLabels, useTimeLabels);

        // ==================== UPDATE METODLARI ====================

        public Task<VersionInfo> GetVersionInfo()
            => Updates.GetVersionInfo();

        /// <summary>
        /// cancellationToken comes before expectedSha256 in the parameter list. A caller that
        /// passes a hash by position must also pass a token, or name the argument instead.
        /// </summary>
        public Task<(bool success, string verifiedTempPath, string errorMessage)> DownloadUpdate(
            string downloadUrl,
            string destinationPath,
            IProgress<int> progressCallback = null,
            CancellationToken cancellationToken = default,
            string expectedSha256 = null)
            => Updates.DownloadUpdate(downloadUrl, destinationPath, progressCallback, cancellationToken, expectedSha256);
    }
}
