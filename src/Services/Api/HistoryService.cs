/*
 * Fetches a user's transcript history and single transcript details from the server's transcribe
 * endpoints, then maps the loosely shaped JSON onto simple result objects. GetPageAsync and
 * GetDetailAsync both go through GetJsonAsync, which adds the bearer token from AuthService.
 * GetJsonAsync turns HTTP failures, non-JSON bodies and success:false envelopes into exceptions
 * carrying user-facing messages from ServerErrorText. File names are passed through
 * RepairMojibake, which undoes double-encoded UTF-8. Missing fields become empty strings or zero,
 * so callers rarely see nulls.
 */
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CytaNor.Services.Api
{
    public sealed class HistoryItem
    {
        public int Id { get; set; }
        public string? FileName { get; set; }
        public string? Status { get; set; }
        public double DurationSeconds { get; set; }
        public string? CreatedAt { get; set; }
    }

    /// <summary>
    /// When the response has no pagination block, these defaults stay: Page 1, TotalPages 1 and
    /// Total 0.
    /// </summary>
    public sealed class HistoryPage
    {
        public List<HistoryItem> Items { get; } = new();
        public int Page { get; set; } = 1;
        public int TotalPages { get; set; } = 1;
        public int Total { get; set; }
    }

    public sealed class TranscriptDetail
    {
        public int Id { get; set; }
        public string? FileName { get; set; }
        public string? Status { get; set; }
        public string? Text { get; set; }
        public double DurationSeconds { get; set; }
        public bool? SpeakerLabelsEnabled { get; set; }
        public string? SourceSha256 { get; set; }
        public string? CreatedAt { get; set; }
    }

    public class HistoryService
    {
        private readonly System.Net.Http.HttpClient _httpClient;
        private readonly string _baseUrl;
        private readonly AuthService _authService;

        public HistoryService(System.Net.Http.HttpClient httpClient, string baseUrl, AuthService authService)
        {
            _httpClient = httpClient;
            _baseUrl = baseUrl;
            _authService = authService;
        }

        public async Task<HistoryPage> GetPageAsync(int page, int limit, string? search)
        {
            // Page is clamped to at least 1 and limit to 1..100, so page 0 with limit 500 requests
            // page=1&limit=100.
            var url = $"{_baseUrl}/transcribe/history?page={Math.Max(1, page)}&limit={Math.Max(1, Math.Min(100, limit))}";
            if (!string.IsNullOrWhiteSpace(search))
                url += "&search=" + Uri.EscapeDataString(search.Trim());

            var json = await GetJsonAsync(url);

            // Items may sit at the root or inside a "data" wrapper. Anything other than an array
            // leaves the page empty.
            var items = json["items"] ?? json["data"]?["items"];
            var result = new HistoryPage();

            if (items is JArray arr)
            {
                foreach (var item in arr)
                {
                    // Entries whose id is missing or is not an integer are skipped silently.
                    if (!int.TryParse(item["id"]?.ToString(), out var id)) continue;
                    result.Items.Add(new HistoryItem
                    {
                        Id = id,
                        FileName = ServerErrorText.RepairMojibake(item["file_name"]?.ToString()
                                                                  ?? item["title"]?.ToString() ?? ""),
                        Status = item["status"]?.ToString() ?? "",
                        DurationSeconds = item["duration"]?.Value<double?>()
                                          ?? item["duration_seconds"]?.Value<double?>() ?? 0,
                        CreatedAt = item["created_at"]?.ToString() ?? ""
                    });
                }
            }

            var pagination = json["pagination"] ?? json["data"]?["pagination"];
            if (pagination != null)
            {
                result.Page = pagination["page"]?.Value<int?>() ?? 1;
                // TotalPages never drops below 1. A missing total falls back to the number of
                // items on this page, not across all pages.
                result.TotalPages = Math.Max(1, pagination["total_pages"]?.Value<int?>() ?? 1);
                result.Total = pagination["total"]?.Value<int?>() ?? result.Items.Count;
            }

            return result;
        }

        public async Task<TranscriptDetail> GetDetailAsync(int id)
        {
            var json = await GetJsonAsync($"{_baseUrl}/transcribe/{id}");
            // Fields are read from "data" when the server wraps them and from the root otherwise.
            var data = json["data"] ?? json;

            // This reads the "filename" key, not the "file_name" key used in history items.
            // SpeakerLabelsEnabled stays null unless the field is a real JSON boolean.
            var detail = new TranscriptDetail
            {
                Id = id,
                FileName = ServerErrorText.RepairMojibake(data["filename"]?.ToString()
                                                          ?? data["title"]?.ToString() ?? ""),
                Status = data["status"]?.ToString() ?? "",
                Text = data["text"]?.ToString() ?? "",
                DurationSeconds = data["duration_seconds"]?.Value<double?>() ?? 0,
                SpeakerLabelsEnabled = data["speaker_labels_enabled"]?.Type == JTokenType.Boolean
                    ? data["speaker_labels_enabled"].Value<bool>()
                    : null,
                SourceSha256 = data["source_sha256"]?.ToString() ?? "",
                CreatedAt = data["created_at"]?.ToString() ?? ""
            };
            return detail;
        }

        private async Task<JObject> GetJsonAsync(string url)
        {
            // Throws before any network call when no session exists.
            if (!_authService.IsAuthenticated)
                throw new Exception("Oturum açılmamış.");

            using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _authService.Token);

            using var response = await _httpClient.SendAsync(request);
            // The body is read before the status check so FromHttpFailure can show the server's
            // "message" or log the raw text.
            var body = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
                throw new Exception(ServerErrorText.FromHttpFailure(response.StatusCode, body));

            // A non-JSON body, such as an HTML error page, throws InvalidServerResponseException
            // rather than a parser error.
            var json = ServerErrorText.ParseJsonOrThrow(body);
            // A 2xx reply can still be a refusal. Only an explicit boolean false counts, and a
            // missing message falls back to the fixed text, since RepairMojibake returns null for
            // null.
            if (json["success"]?.Type == JTokenType.Boolean && json["success"]!.Value<bool>() == false)
                throw new Exception(ServerErrorText.RepairMojibake(json["message"]?.ToString())
                                    ?? "Sunucu isteği reddetti.");

            return json;
        }
    }
}
