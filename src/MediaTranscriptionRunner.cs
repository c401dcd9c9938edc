/*
 * Turns a local audio or video file into a transcript in two phases, which can run back to back or
 * separately. SubmitAsync hashes the file, pulls the audio out of video, splits long recordings or
 * recompresses oversized ones, and uploads each piece through ApiClient. It returns a
 * SubmittedTranscription holding every queued piece's job ids and deletes its local temp files
 * before returning. CompleteAsync polls each job, strips repeated role notes, shifts timestamps by
 * each piece's start, and joins the texts in piece order. If a piece fails after others succeed,
 * the result is a PartialMediaTranscriptionException carrying the finished text.
 */
using CytaNor.Services.Api;
using CytaNor.Services.Media;

namespace CytaNor;

public sealed class MediaTranscriptionRunner
{
    private readonly ApiClient _apiClient;
    private readonly AudioProcessingService _audioProcessingService;

    public MediaTranscriptionRunner(ApiClient apiClient, AudioProcessingService audioProcessingService)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _audioProcessingService = audioProcessingService ?? throw new ArgumentNullException(nameof(audioProcessingService));
    }

    public async Task<MediaTranscriptionResult> TranscribeAsync(
        string sourcePath,
        TranscriptionOptions options,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // Both phases share one progress sink and one token here. SubmittedTranscription carries
        // everything CompleteAsync needs, so the two can also be called at different times.
        SubmittedTranscription submitted = await SubmitAsync(sourcePath, options, progress, cancellationToken);
        return await CompleteAsync(submitted, progress, cancellationToken);
    }

    /// <summary>
    /// Yerel hazırlığı (SHA-256, ses çıkarma, parçalama) yapıp her parçayı sunucuya yükler ve işlerini
    /// SIRAYA koyar — ama sonuçları beklemez. Sonucu <see cref="CompleteAsync"/> getirir.
    /// </summary>
    public async Task<SubmittedTranscription> SubmitAsync(
        string sourcePath,
        TranscriptionOptions? options,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            throw new FileNotFoundException("Dosya bulunamadı.", sourcePath);
        }

        options = (options ?? new TranscriptionOptions()).Clone();
        // The speaker and time label flags are read once and reused for every piece's upload and
        // start calls.
        bool useSpeakerLabels = options.SpeakerLabels;
        bool useTimeLabels = options.TimeLabels;

        // Hash alınamasa bile dosya gönderiliyor; döküm engellenmez.
        try
        {
            progress?.Report("SHA-256 hesaplanıyor...");
            options.SourceSha256 = await TranscriptionOptions.ComputeSha256Async(sourcePath, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown, so it still stops the submit. Any other hashing error only
            // leaves the hash null.
            throw;
        }
        catch (Exception hashError)
        {
            Console.WriteLine("SHA-256 hesaplanamadı: " + hashError.Message);
            options.SourceSha256 = null;
        }

        string? extractedAudioPath = null;
        List<string>? uploadFiles = null;
        // This is set only when the audio service produced chunk files, so the finally block never
        // passes the original or extracted audio to CleanupLongAudioChunks.
        bool shouldCleanupChunks = false;
        var submitted = new SubmittedTranscription
        {
            SourcePath = sourcePath,
            UseTimeLabels = useTimeLabels,
            ChunkSeconds = options.ChunkSeconds,
            SourceSha256 = options.SourceSha256
        };

        try
        {
            string audioPath = sourcePath;

            if (_audioProcessingService.IsVideoFile(sourcePath))
            {
                progress?.Report("Videodan ses çıkarılıyor...");

                string tempAudioPath = AudioProcessingService.CreateExtractedAudioTempPath(sourcePath);
                // The extracted track becomes audioPath for everything after this. When
                // SaveExtractedAudioNextToSource returns a path, progress reports that file's
                // name.
                extractedAudioPath = await _audioProcessingService.ExtractAudioFromVideoAsync(sourcePath, tempAudioPath, progress);

                // An empty result means extraction failed. The reserved temp path is deleted here
                // because extractedAudioPath is empty and the finally block would skip it.
                if (string.IsNullOrEmpty(extractedAudioPath))
                {
                    DeleteTempFile(tempAudioPath);
                    throw new InvalidOperationException("Bu videodan ses çıkarılamadı (format/codec desteklenmiyor olabilir). Dosyayı MP4 veya MP3'e dönüştürüp tekrar deneyin.");
                }
                audioPath = extractedAudioPath;
                string? extractedAudioOutputPath = AudioProcessingService.SaveExtractedAudioNextToSource(sourcePath, extractedAudioPath);
                if (extractedAudioOutputPath != null)
                {
                    progress?.Report("Ses dosyası kaydedildi: " + Path.GetFileName(extractedAudioOutputPath));
                }
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Duration is measured on the audio that will actually be uploaded, which is the
            // extracted track for video. It decides between splitting and a single upload.
            double duration = _audioProcessingService.GetAudioDuration(audioPath);
            if (duration <= 0)
            {
                throw new InvalidOperationException("Ses süresi hesaplanamadı.");
            }
            submitted.SourceDurationSeconds = duration;

            // Example: a 3700 s recording with ChunkSeconds 600, above the threshold, is announced
            // as ceil(3700 / 600) = 7 pieces; the real list comes from CreateLongAudioChunksAsync.
            if (duration > options.ChunkThresholdSeconds)
            {
                int partCount = (int)Math.Ceiling(duration / options.ChunkSeconds);
                progress?.Report($"Uzun kayıt {partCount} bölüme ayrılıyor...");
                uploadFiles = await _audioProcessingService.CreateLongAudioChunksAsync(audioPath, duration, progress, cancellationToken, options.ChunkSeconds);
                shouldCleanupChunks = true;
            }
            else
            {
                // Yükleme sınırına yaklaşan dosyalar bölünmeden, tek parça olarak sıkıştırılıp yükleniyor.
                bool sourceFitsUploadLimit = new FileInfo(audioPath).Length <= AudioProcessingService.MAX_DIRECT_UPLOAD_BYTES;
                if (!sourceFitsUploadLimit)
                {
                    progress?.Report("Büyük dosya yükleme için sıkıştırılıyor...");
                    try
                    {
                        // Parça süresi kaydın tamamından uzun tutularak tek dilim elde ediliyor.
                        int recompressSeconds = (int)Math.Ceiling(duration) + 1;
                        // Example: 300.2 s gives ceil(300.2) + 1 = 302 s, which yields a single
                        // piece. Storing 302 in ChunkSeconds keeps CompleteAsync's offset
                        // arithmetic matched to how the file was cut.
                        uploadFiles = await _audioProcessingService.CreateLongAudioChunksAsync(audioPath, duration, progress, cancellationToken, recompressSeconds);
                        submitted.ChunkSeconds = recompressSeconds;
                        shouldCleanupChunks = true;
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception compressError)
                    {
                        // If recompression fails, the original file is uploaded as it is, and
                        // shouldCleanupChunks stays false so that file is not deleted.
                        Console.WriteLine("Sıkıştırma başarısız, özgün dosya yüklenecek: " + compressError.Message);
                        uploadFiles = new List<string> { audioPath };
                    }
                }
                else
                {
                    uploadFiles = new List<string> { audioPath };
                }
            }

            // TotalParts counts the pieces prepared, not the pieces queued. CompleteAsync compares
            // it with the texts it gets back to detect missing ones.
            submitted.TotalParts = uploadFiles.Count;

            // Tüm parçaları sunucuya yükleyip sıraya koy; sonuçlar burada beklenmez.
            for (int i = 0; i < uploadFiles.Count; i++)
            {
                string segmentPrefix = uploadFiles.Count > 1 ? $"Bölüm {i + 1}/{uploadFiles.Count}: " : string.Empty;
                // If the very first piece fails, the catch filter is false and the exception
                // leaves SubmitAsync, since nothing is queued yet. That includes cancellation.
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string uploadPath = uploadFiles[i];
                    progress?.Report(segmentPrefix + "yükleniyor...");

                    // Each piece's own duration is measured and sent with its upload, rather than
                    // the whole recording's duration.
                    double uploadDuration = _audioProcessingService.GetAudioDuration(uploadPath);
                    if (uploadDuration <= 0)
                    {
                        throw new InvalidOperationException(segmentPrefix + "Ses süresi hesaplanamadı.");
                    }

                    WebUploadResult uploadResult = await _apiClient.UploadAudioFileViaWebFlow(
                        uploadPath, useSpeakerLabels, useTimeLabels, uploadDuration, progress, options);

                    (string jobId, int transcriptionId) = await _apiClient.StartTranscriptionViaWebFlow(
                        uploadResult,
                        Path.GetFileName(uploadPath),
                        useSpeakerLabels,
                        useTimeLabels,
                        progress,
                        options);

                    // PartIndex is the piece's position in uploadFiles. CompleteAsync uses it for
                    // ordering and for timestamp offsets.
                    submitted.Parts.Add(new SubmittedPart { PartIndex = i, JobId = jobId, TranscriptionId = transcriptionId });
                }
                catch (Exception ex) when (submitted.Parts.Count > 0)
                {
                    // Önceki parçalar sıraya girdi: onların sonucu alınabilsin diye hata taşınıp gönderim durduruluyor.
                    submitted.SubmitError = ex;
                    break;
                }
            }

            progress?.Report(submitted.TotalParts > 1
                ? $"{submitted.Parts.Count} bölüm sırada"
                : "Sırada");
            return submitted;
        }
        finally
        {
            // Yerel parçalar ve videodan çıkarılan geçici ses her durumda temizlenir.
            if (shouldCleanupChunks)
            {
                // Chunk files are deleted as soon as the submit ends, because CompleteAsync needs
                // only the job ids, not the files.
                AudioProcessingService.CleanupLongAudioChunks(uploadFiles);
            }
            DeleteTempFile(extractedAudioPath);
        }
    }

    /// <summary>
    /// <see cref="SubmitAsync"/> ile kuyruğa atılan işlerin sonucunu toplar.
    /// </summary>
    public async Task<MediaTranscriptionResult> CompleteAsync(
        SubmittedTranscription submitted,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // Keying the texts by PartIndex makes the join below follow piece order.
        var textsByPartIndex = new SortedDictionary<int, string>();
        double combinedDurationSeconds = 0;
        double? lastRemainingCredit = null;
        // A submit-time error counts as the first error, so a partly queued recording can never be
        // returned as complete.
        Exception? firstError = submitted.SubmitError;

        foreach (SubmittedPart part in submitted.Parts)
        {
            string segmentPrefix = submitted.TotalParts > 1 ? $"Bölüm {part.PartIndex + 1}/{submitted.TotalParts}: " : string.Empty;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Each piece gets its own progress wrapper, which puts the piece label in front of
                // its messages.
                IProgress<string>? partProgress = progress == null
                    ? null
                    : new Progress<string>(message => progress.Report(segmentPrefix + message));

                (string partText, double partDuration, double? partRemainingCredit) = await _apiClient.PollForTranscriptionResultViaWebFlow(
                    part.JobId,
                    part.TranscriptionId,
                    partProgress,
                    cancellationToken);

                string text = (partText ?? string.Empty).Trim();

                if (part.PartIndex > 0)
                {
                    text = StripRoleNote(text);
                }

                if (submitted.UseTimeLabels && part.PartIndex > 0)
                {
                    // Piece times are shifted by PartIndex × ChunkSeconds onto the whole
                    // recording's timeline. For example, index 2 with 600 s chunks gets +1200 s.
                    text = ExportService.OffsetTimestamps(text, (double)part.PartIndex * submitted.ChunkSeconds);
                }

                textsByPartIndex[part.PartIndex] = text;
                // The durations the server reports for each piece are summed. The remaining credit
                // keeps the last non-null value any piece returned.
                combinedDurationSeconds += partDuration;

                if (partRemainingCredit.HasValue)
                {
                    lastRemainingCredit = partRemainingCredit;
                }
            }
            catch (OperationCanceledException) when (textsByPartIndex.Count == 0)
            {
                // Cancellation before any text arrives propagates unchanged. After some text has
                // arrived, it is recorded like any other error and stops polling, so the partial
                // result is thrown below.
                throw;
            }
            catch (Exception ex)
            {
                firstError ??= ex;
                if (ex is OperationCanceledException)
                {
                    break;
                }
            }
        }
        string combined = string.Join(Environment.NewLine + Environment.NewLine, textsByPartIndex.Values);

        // Bir parça bile dökülemediyse sessizce eksik dökümü kaydetmek yerine açık hata veriyoruz.
        // Kısmi döküm varsa hata onu taşır ve neyin eksik kaldığını söyler.
        if (firstError != null || textsByPartIndex.Count < submitted.TotalParts)
        {
            // With no text at all, the first error is rethrown, or a generic failure is thrown
            // when no error was recorded.
            if (textsByPartIndex.Count == 0)
            {
                if (firstError is OperationCanceledException)
                {
                    throw firstError;
                }
                throw firstError ?? new InvalidOperationException("Döküm tamamlanamadı.");
            }
            // Example: 5 of 7 pieces done gives "5/7 bölüm tamamlandı." followed by the first
            // error's message, with the joined text of the 5 pieces attached.
            throw new PartialMediaTranscriptionException(
                $"{textsByPartIndex.Count}/{submitted.TotalParts} bölüm tamamlandı. {firstError?.Message}",
                combined,
                textsByPartIndex.Count,
                submitted.TotalParts,
                firstError);
        }

        // DurationSeconds falls back to the locally measured source length when the
        // server-reported piece durations sum to zero.
        return new MediaTranscriptionResult
        {
            Text = combined,
            DurationSeconds = combinedDurationSeconds > 0 ? combinedDurationSeconds : submitted.SourceDurationSeconds,
            SourceDurationSeconds = submitted.SourceDurationSeconds,
            RemainingCredit = lastRemainingCredit,
            SourceSha256 = submitted.SourceSha256
        };
    }

    /// <summary>
    /// Sonraki parçaların başındaki konuşmacı rolleri notunu çıkarır; not yalnız ilk parçada kalır.
    /// </summary>
    internal static string StripRoleNote(string text)
    {
        // Only text starting exactly with the note's opening (ordinal match) is changed.
        // Everything up to the first ']' and the whitespace after it is dropped, and text with no
        // ']' comes back unchanged.
        if (string.IsNullOrEmpty(text)
            || !text.StartsWith("[Not: Konuşmacı rolleri", StringComparison.Ordinal))
        {
            return text;
        }
        int closing = text.IndexOf(']');
        if (closing < 0)
        {
            return text;
        }
        return text[(closing + 1)..].TrimStart();
    }

    /// <summary>
    /// Deletes a file only when it is inside the app's temp directory, then removes its folder if
    /// that leaves the folder empty. Failures are only logged.
    /// </summary>
    private static void DeleteTempFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        if (!AudioProcessingService.IsInAppTempDirectory(path))
        {
            return;
        }

        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            string? dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
            {
                Directory.Delete(dir);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Geçici dosya silinemedi: " + ex.Message);
        }
    }
}

/// <summary>
/// Kuyruğa atılmış ama sonucu henüz alınmamış döküm:
/// 1) <see cref="MediaTranscriptionRunner.SubmitAsync"/> hazırlar ve tüm parçaları kuyruğa koyar;
/// 2) <see cref="MediaTranscriptionRunner.CompleteAsync"/> sonuçlarını toplar.
/// </summary>
public sealed class SubmittedTranscription
{
    public string SourcePath { get; set; } = null!;
    public double SourceDurationSeconds { get; set; }
    /// <summary>
    /// This is the seconds per piece used for timestamp offsets. It is replaced by the
    /// recompression length when a big file is recompressed into one piece.
    /// </summary>
    public int ChunkSeconds { get; set; }
    public bool UseTimeLabels { get; set; }
    public string? SourceSha256 { get; set; }
    /// <summary>Kuyruğa gönderilen parçalar.</summary>
    public List<SubmittedPart> Parts { get; } = new();
    /// <summary>Kaç bölüme ayrıldı.</summary>
    public int TotalParts { get; set; }
    /// <summary>Bazı parçalar gönderildikten sonra oluşan gönderim hatası.</summary>
    public Exception? SubmitError { get; set; }
}

public sealed class SubmittedPart
{
    /// <summary>
    /// Position of the piece in the recording, starting at 0.
    /// </summary>
    public int PartIndex { get; set; }
    public string JobId { get; set; } = null!;
    public int TranscriptionId { get; set; }
}

public sealed class MediaTranscriptionResult
{
    public string Text { get; set; } = null!;
    /// <summary>
    /// Sum of the server-reported piece durations, or SourceDurationSeconds when that sum is zero.
    /// </summary>
    public double DurationSeconds { get; set; }
    public double SourceDurationSeconds { get; set; }
    /// <summary>
    /// Last non-null credit value seen while polling, or null if no piece reported one.
    /// </summary>
    public double? RemainingCredit { get; set; }
    /// <summary>Kaynak dosyanın SHA-256'sı; istemci hash alamadıysa null.</summary>
    public string? SourceSha256 { get; set; }
}

public sealed class PartialMediaTranscriptionException : Exception
{
    /// <summary>
    /// Joined text of the pieces that did finish; never null.
    /// </summary>
    public string PartialText { get; }
    public int CompletedParts { get; }
    public int TotalParts { get; }

    public PartialMediaTranscriptionException(string message, string partialText, int completedParts, int totalParts, Exception? inner)
        : base(message, inner)
    {
        PartialText = partialText ?? string.Empty;
        CompletedParts = completedParts;
        TotalParts = totalParts;
    }
}
