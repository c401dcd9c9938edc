using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CytaNor.Services.Media;

namespace CytaNor.Services.Api
{
    /// <summary>
    /// Döküm kalite/opsiyon ayarları. Alanların tümü opsiyoneldir; varsayılan
    /// Mode = standard, diğerleri boştur.
    /// </summary>
    public sealed class TranscriptionOptions
    {
        public const string ModeStandard = "standard";
        public const string ModeAdvanced = "advanced";
        public const int MaxKeyterms = 50;
        public const int MaxKeytermChars = 49;

        /// <summary>Konuşmacı etiketleri (konuşmacı 1:, konuşmacı 2:).</summary>
        public bool SpeakerLabels { get; set; }

        /// <summary>Zaman etiketleri.</summary>
        public bool TimeLabels { get; set; }

        /// <summary>Beklenen konuşmacı sayısı.</summary>
        public int? SpeakersExpected { get; set; }

        public string? SourceSha256 { get; set; }

        /// <summary>Anahtar terimler (özel isim, marka vb.).</summary>
        public List<string> Keyterms { get; set; } = new List<string>();

        /// <summary>"standard" veya "advanced". Boş/null => standard.</summary>
        public string Mode { get; set; } = ModeStandard;

        /// <summary>Yüksek kalite mod: 2x kredi, 60 dk parçalama.</summary>
        public bool IsAdvanced =>
            string.Equals(Mode, ModeAdvanced, StringComparison.OrdinalIgnoreCase);

        /// <summary>Kredi çarpanı: 1x veya 2x.</summary>
        public int CreditMultiplier => IsAdvanced ? 2 : 1;

        public int ChunkThresholdSeconds => IsAdvanced ? AudioProcessingService.ADVANCED_AUDIO_BATCH_THRESHOLD_SECONDS : AudioProcessingService.LONG_AUDIO_BATCH_THRESHOLD_SECONDS;

        public int ChunkSeconds => IsAdvanced ? AudioProcessingService.ADVANCED_AUDIO_CHUNK_SECONDS : AudioProcessingService.LONG_AUDIO_CHUNK_SECONDS;

        /// <summary>
        /// Bu medya ve seçili mod için tahmini kredi.
        /// </summary>
        public int EstimateRequiredCredits(double durationSeconds)
        {
            return AudioProcessingService.EstimateRequiredCredits(
                durationSeconds,
                CreditMultiplier,
                ChunkThresholdSeconds,
                ChunkSeconds);
        }

        /// <summary>
        /// Kuyruk öğesine kopya (Keyterm listesi derin kopyalanır), böylece arayüzde ayar
        /// değiştirilse bile kuyruktaki istek bozulmaz.
        /// </summary>
        public TranscriptionOptions Clone()
        {
            return new TranscriptionOptions
            {
                Mode = Mode,
                SpeakerLabels = SpeakerLabels,
                TimeLabels = TimeLabels,
                SpeakersExpected = SpeakersExpected,
                Keyterms = new List<string>(Keyterms ?? new List<string>()),
                SourceSha256 = SourceSha256
            };
        }

        /// <summary>
        /// Ham metni terimlere ayırır: terim başına en çok 5 kelime ve 49 karakter, en çok 50 terim.
        /// Boş satırlar atlanır, aynı terim tekrarlanmaz; kontrol karakterleri silinir.
        /// </summary>
        public static List<string> ParseKeyterms(string? raw)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(raw)) return result;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in Regex.Split(raw, @"[\r\n,;]+"))
            {
                var term = Regex.Replace(part ?? string.Empty, @"\s+", " ").Trim();
                term = Regex.Replace(term, @"[\x00-\x1F\x7F]", string.Empty);
                if (term.Length == 0) continue;

                // Max 5 kelime
                var words = term.Split(' ');
                if (words.Length > 5)
                    term = string.Join(" ", words.Take(5));

                // Max 49 karakter
                if (term.Length > MaxKeytermChars)
                    term = term[..MaxKeytermChars].TrimEnd();

                if (!seen.Add(term)) continue;

                result.Add(term);
                if (result.Count >= MaxKeyterms) break;
            }
            return result;
        }

        /// <summary>
        /// Dosyayı belleğe almadan SHA-256 hesaplar.
        /// </summary>
        public static async Task<string> ComputeSha256Async(string filePath, CancellationToken cancellationToken = default)
        {
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, true);
            using var sha = SHA256.Create();
            var hash = await Task.Run(() => sha.ComputeHash(stream), cancellationToken);
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }
    }
}
