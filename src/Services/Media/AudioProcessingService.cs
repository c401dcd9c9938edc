/*
 * Reads durations from audio and video files, extracts soundtracks from video, and cuts long
 * recordings into pieces, using NAudio readers and Windows Media Foundation encoders.
 * GetAudioDuration tries several decoders in turn and finally guesses from file size. The
 * splitting methods and the credit estimate work from such durations. Soundtracks are decoded to a
 * temporary 44.1 kHz stereo WAV and then encoded to MP3, and pieces are cut as byte ranges of the
 * decoded stream. Temporary files either start with CytaNor_Temp in the system temp folder or sit
 * under AppTempRoot, which is where CleanupOrphanedTempFiles and IsInAppTempDirectory look.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;

namespace CytaNor.Services.Media
{
    /// <summary>
    /// The instance methods use no instance fields, so one object can be shared, and the static
    /// helpers and constants need no object at all.
    /// </summary>
    public class AudioProcessingService
    {
        /// <summary>
        /// Entries are lower case with a leading dot, the same form Path.GetExtension gives after
        /// ToLower, which is how every lookup below compares.
        /// </summary>
        public static readonly string[] SUPPORTED_AUDIO_EXTENSIONS = { ".mp3", ".wav", ".m4a", ".aac", ".ogg", ".opus", ".flac" };
        public static readonly string[] SUPPORTED_VIDEO_EXTENSIONS = { ".mp4", ".avi", ".mkv", ".mov", ".wmv", ".mts", ".mpeg", ".mpg", ".h264", ".h265", ".hevc", ".webm" };

        /// <summary>
        /// Expects the dot: ".MP4" passes after lowering, but "mp4" matches neither list and
        /// returns false.
        /// </summary>
        public bool ValidateFileExtension(string extension)
        {
            if (string.IsNullOrWhiteSpace(extension)) return false;
            var ext = extension.ToLower();
            return SUPPORTED_AUDIO_EXTENSIONS.Contains(ext) || SUPPORTED_VIDEO_EXTENSIONS.Contains(ext);
        }

        public bool IsVideoFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath)) return false;
            // Path.GetExtension keeps only the last suffix with its dot, so "clip.final.MKV" gives
            // ".mkv". A path with no extension yields an empty string and returns false.
            var ext = Path.GetExtension(filePath).ToLower();
            return SUPPORTED_VIDEO_EXTENSIONS.Contains(ext);
        }

        public bool IsAudioFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath)) return false;
            var ext = Path.GetExtension(filePath).ToLower();
            return SUPPORTED_AUDIO_EXTENSIONS.Contains(ext);
        }

        /// <summary>
        /// Returns seconds, trying decoders from the general to the specific and only then guessing
        /// from size. A blank path or missing file gives 0.0. An existing file always gets a
        /// positive value, because the size fallback returns at least 5, 180 or 60.
        /// </summary>
        public double GetAudioDuration(string audioPath)
        {
            if (string.IsNullOrWhiteSpace(audioPath) || !File.Exists(audioPath))
                return 0.0;

            // 1. Birinci Deneme: NAudio.AudioFileReader (Başlık bilgilerini hızlıca okur)
            try
            {
                using (var reader = new AudioFileReader(audioPath))
                {
                    // A reader that opens but reports zero length counts as a failure, and the
                    // next method is tried.
                    if (reader.TotalTime.TotalSeconds > 0)
                        return reader.TotalTime.TotalSeconds;
                }
            }
            catch
            {
                // AudioFileReader başarısız olursa sessizce atla ve diğer metoda devam et
            }

            // 2. İkinci Deneme: Media Foundation üzerinden MediaFoundationReader
            try
            {
                // Opens the file through Media Foundation directly, and swallows any exception the
                // same way as the step above.
                using (var reader = new MediaFoundationReader(audioPath))
                {
                    if (reader.TotalTime.TotalSeconds > 0)
                        return reader.TotalTime.TotalSeconds;
                }
            }
            catch
            {
                // Metod başarısız olursa sessizce atla
            }

            // 3. Üçüncü Deneme: WAV ve MP3 formatları için özel okuyucular
            string ext = Path.GetExtension(audioPath).ToLowerInvariant();
            try
            {
                // Only .wav and .mp3 have a dedicated reader here, so other extensions go straight
                // on to the size estimate.
                if (ext == ".wav")
                {
                    using (var reader = new WaveFileReader(audioPath))
                    {
                        if (reader.TotalTime.TotalSeconds > 0)
                            return reader.TotalTime.TotalSeconds;
                    }
                }
                else if (ext == ".mp3")
                {
                    using (var reader = new Mp3FileReader(audioPath))
                    {
                        if (reader.TotalTime.TotalSeconds > 0)
                            return reader.TotalTime.TotalSeconds;
                    }
                }
            }
            catch
            {
            }

            // 4. Fallback: Dosya boyutu bazlı yaklaşık süre tahmini
            try
            {
                var fileInfo = new FileInfo(audioPath);
                // Every branch of the switch either sets a rate or returns, so this initial 1 is
                // never used in the division.
                double bytesPerSecond = 1;
                switch (ext)
                {
                    // Example: a 10,584,000-byte WAV divided by 176,400 bytes per second (44,100
                    // samples × 2 channels × 2 bytes) gives 60 seconds.
                    case ".wav": bytesPerSecond = 176400.0; break; // 44.1kHz stereo 16-bit PCM
                    case ".flac": bytesPerSecond = 102400.0; break; // FLAC (Compresyon bazlı ortalama)
                    case ".m4a":
                    case ".aac": bytesPerSecond = 16000.0; break; // AAC
                    case ".mp3": bytesPerSecond = 24000.0; break; // MP3 192kbps (24000 bytes/sec)
                    case ".ogg":
                    case ".opus": bytesPerSecond = 12000.0; break;
                    default:
                        // A video that no decoder could read gets a flat 180 seconds, whatever its
                        // size.
                        if (this.IsVideoFile(audioPath))
                        {
                            return 180.0;
                        }
                        // Any other extension, including unsupported ones, is estimated at 20,000
                        // bytes per second.
                        bytesPerSecond = 20000.0;
                        break;
                }

                double estimatedDuration = fileInfo.Length / bytesPerSecond;
                // Example: a 50,000-byte MP3 gives 50,000 / 24,000 ≈ 2.08 seconds, which is raised
                // to 5.
                return Math.Max(5.0, estimatedDuration); // Minimum 5 saniye
            }
            catch
            {
                return 60.0; // Her şey çökerse güvenli bir limit olarak 1 dakika dön
            }
        }

        /// <summary>
        /// Returns the path actually written: outputPath for MP3, the same name with .wav if MP3
        /// encoding threw, or null on any failure. Errors go to progressHandler and are not thrown.
        /// </summary>
        public async Task<string> ExtractAudioFromVideoAsync(string videoPath, string outputPath, IProgress<string> progressHandler = null)
        {
            try
            {
                string fileName = Path.GetFileName(videoPath);
                progressHandler?.Report($"{fileName} dosyasından ses çıkarılıyor...");

                // Decoding and encoding are blocking calls, so they run on a thread-pool thread.
                // The progress messages are sent outside it.
                string extractedPath = await Task.Run(() =>
                {
                    // The CytaNor_Temp prefix is what CleanupOrphanedTempFiles matches, so a file
                    // left by a crash goes once it is 30 minutes old. The GUID keeps concurrent
                    // extractions apart.
                    string tempWav = Path.Combine(Path.GetTempPath(), $"CytaNor_TempAudio_{Guid.NewGuid():N}.wav");
                    try
                    {
                        // 1. Windows Media Foundation üzerinden videodan 44.1kHz stereo WAV ses cikart
                        using (var mediaReader = new MediaFoundationReader(videoPath))
                        {
                            // Whatever the source rate and channel count, the audio is resampled
                            // to 16-bit 44.1 kHz stereo, so the WAV grows by 176,400 bytes per
                            // second; one hour needs about 635 MB of temp space.
                            var targetFormat = new WaveFormat(44100, 2); // 44.1 kHz, 2 kanal (stereo)
                            using (var resampler = new MediaFoundationResampler(mediaReader, targetFormat))
                            {
                                // Kaliteli bir resampling için
                                resampler.ResamplerQuality = 60;
                                // CreateWaveFile drains the resampler to its end, so the whole
                                // soundtrack is written before any MP3 work starts.
                                WaveFileWriter.CreateWaveFile(tempWav, resampler);
                            }
                        }

                        // An empty WAV means nothing was decoded. Encoding is then skipped and the
                        // method falls through to return null.
                        if (File.Exists(tempWav) && new FileInfo(tempWav).Length > 0)
                        {
                            // 2. Gecici WAV dosyasini MediaFoundationEncoder kullanarak MP3'e kodla
                            try
                            {
                                using (var wavReader = new AudioFileReader(tempWav))
                                {
                                    // If Media Foundation cannot encode MP3 on this machine it
                                    // throws, and the catch below keeps the WAV instead.
                                    MediaFoundationEncoder.EncodeToMp3(
                                        wavReader,
                                        outputPath,
                                        192000 // 192 kbps
                                    );
                                }

                                // If encoding finished without error but left a missing or empty
                                // file, there is no WAV fallback. Control reaches return null
                                // below, and the finally block deletes the WAV.
                                if (File.Exists(outputPath) && new FileInfo(outputPath).Length > 0)
                                {
                                    return outputPath;
                                }
                            }
                            catch
                            {
                                // MP3 donusum basarisiz olursa cikartilan ses WAV (.wav) formatinda kaydedilir
                                try
                                {
                                    string wavOutputPath = Path.ChangeExtension(outputPath, ".wav");
                                    // The copy overwrites any existing file of that name. Deleting
                                    // the temp WAV here only spares the finally block from doing
                                    // it.
                                    File.Copy(tempWav, wavOutputPath, true);
                                    File.Delete(tempWav);
                                    if (File.Exists(wavOutputPath))
                                    {
                                        return wavOutputPath;
                                    }
                                }
                                catch
                                {
                                    // Kalici dosyaya aktarim da basarisiz olursa donusumu gec
                                }
                            }
                        }

                        return null;
                    }
                    catch
                    {
                        return null;
                    }
                    finally
                    {
                        // Runs on every exit path, including the successful ones, so the temporary
                        // WAV is gone afterwards unless the delete itself fails.
                        if (File.Exists(tempWav))
                        {
                            try { File.Delete(tempWav); } catch { }
                        }
                    }
                });

                // The result is checked again on this side, so a null, missing or empty file is
                // all reported as the same failure.
                if (!string.IsNullOrEmpty(extractedPath) && File.Exists(extractedPath) && new FileInfo(extractedPath).Length > 0)
                {
                    progressHandler?.Report("Ses başarıyla çıkarıldı.");
                    return extractedPath;
                }

                progressHandler?.Report("Ses çıkarma işlemi başarısız oldu.");
                return null;
            }
            catch (Exception ex)
            {
                progressHandler?.Report("Ses çıkarma hatası: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Passes 7,200 seconds as the piece length. A file up to two hours comes back unsplit; a
        /// 5-hour file gives ceil(18,000 / 7,200) = 3 pieces of 2 h, 2 h and 1 h.
        /// </summary>
        public async Task<List<string>> SplitAudioFileByTwoHourAsync(string audioPath, IProgress<string> progressHandler = null)
        {
            return await SplitAudioFileInternalAsync(audioPath, ADVANCED_AUDIO_BATCH_THRESHOLD_SECONDS, "2 saatlik", progressHandler);
        }

        /// <summary>
        /// Same as above with 3,600-second pieces.
        /// </summary>
        public async Task<List<string>> SplitAudioFileByHourAsync(string audioPath, IProgress<string> progressHandler = null)
        {
            return await SplitAudioFileInternalAsync(audioPath, ADVANCED_AUDIO_CHUNK_SECONDS, "saatlik", progressHandler);
        }

        /// <summary>
        /// Writes the pieces beside the source as name_1, name_2 and so on, and returns them in
        /// order. The source alone is returned when it is short enough, or when an error occurs
        /// before any piece is added.
        /// </summary>
        private async Task<List<string>> SplitAudioFileInternalAsync(string audioPath, int splitDurationSeconds, string label, IProgress<string> progressHandler = null)
        {
            return await Task.Run(() =>
            {
                var chunks = new List<string>();
                try
                {
                    // This may be the size-based estimate from GetAudioDuration, in which case the
                    // number of pieces follows that estimate and not the decoded length.
                    double duration = GetAudioDuration(audioPath);
                    if (duration <= splitDurationSeconds)
                    {
                        chunks.Add(audioPath);
                        return chunks;
                    }

                    // Example: 9,000 seconds split by 3,600 gives ceil(2.5) = 3 parts.
                    int numParts = (int)Math.Ceiling(duration / splitDurationSeconds);
                    progressHandler?.Report($"Dosya {numParts} adet {label} parçalara bölünecek...");

                    string outputDir = Path.GetDirectoryName(audioPath);
                    string fileName = Path.GetFileNameWithoutExtension(audioPath);
                    string ext = Path.GetExtension(audioPath);

                    // NAudio AudioFileReader kullanacagiz
                    using (var reader = new AudioFileReader(audioPath))
                    {
                        for (int i = 0; i < numParts; i++)
                        {
                            string chunkName = $"{fileName}_{i + 1}{ext}";
                            string chunkPath = Path.Combine(outputDir, chunkName);
                            progressHandler?.Report($"Parça {i + 1}/{numParts} oluşturuluyor...");

                            // Parçanın başlangıcı ve uzunluğu byte olarak hesaplanır
                            long startBytePos = (long)((double)(i * splitDurationSeconds) * reader.WaveFormat.AverageBytesPerSecond);
                            // The last part is cut short to what remains: with 9,000 seconds and
                            // 3,600-second parts, part 3 reads min(3,600, 1,800) = 1,800 seconds'
                            // worth. Both offsets are in bytes of the reader's decoded format, not
                            // of the compressed file.
                            long bytesToRead = (long)(Math.Min(splitDurationSeconds, duration - (i * splitDurationSeconds)) * reader.WaveFormat.AverageBytesPerSecond);
                            // Positions the shared reader, which the WAV branch reads from. The
                            // MP3 branch instead opens its own readers at the same offset.
                            reader.Position = startBytePos;

                            // Only MP3 sources are encoded back to MP3, and every other input
                            // format produces WAV pieces.
                            if (ext.ToLower() == ".mp3")
                            {
                                // MP3 parçalar önce geçici WAV dosyasına yazılır, sonra MediaFoundationEncoder ile MP3'e kodlanır.
                                string tempWav = Path.Combine(Path.GetTempPath(), $"CytaNor_TempSplit_{Guid.NewGuid():N}.wav");

                                // This temp WAV also carries the CytaNor_Temp prefix, so an
                                // orphaned copy is caught by the 30-minute cleanup.
                                try
                                {
                                    using (var chunkReader = new AudioFileReader(audioPath))
                                    {
                                        chunkReader.Position = startBytePos;
                                        using (var tempWriter = new WaveFileWriter(tempWav, chunkReader.WaveFormat))
                                        {
                                            // Copies at most bytesToRead bytes in 1 MiB steps. A
                                            // read of 0 means the source ended early, and the
                                            // piece is then just shorter.
                                            byte[] buffer = new byte[1048576];
                                            long remaining = bytesToRead;
                                            while (remaining > 0)
                                            {
                                                int read = chunkReader.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                                                if (read == 0) break;
                                                tempWriter.Write(buffer, 0, read);
                                                remaining -= read;
                                            }
                                        }
                                    }

                                    // Gecici WAV dosyasini MP3'e donustur
                                    using (var readerWave = new AudioFileReader(tempWav))
                                    {
                                        MediaFoundationEncoder.EncodeToMp3(
                                            readerWave,
                                            chunkPath,
                                            192000 // 192 kbps
                                        );
                                    }
                                }
                                catch (Exception splitEx)
                                {
                                    // Any failure in writing or encoding lands here, and the piece
                                    // is rebuilt from the source as WAV with the same start and
                                    // length. An exception during this rebuild is not caught here
                                    // and goes to the outer handler.
                                    progressHandler?.Report($"MP3 bölme hatası: {splitEx.Message}. WAV deneniyor...");
                                    string fallbackChunkPath = Path.ChangeExtension(chunkPath, ".wav");
                                    using (var chunkReader = new AudioFileReader(audioPath))
                                    {
                                        chunkReader.Position = startBytePos;
                                        using (var writer = new WaveFileWriter(fallbackChunkPath, chunkReader.WaveFormat))
                                        {
                                            byte[] buffer = new byte[1048576];
                                            long remaining = bytesToRead;
                                            while (remaining > 0)
                                            {
                                                int read = chunkReader.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                                                if (read == 0) break;
                                                writer.Write(buffer, 0, read);
                                                remaining -= read;
                                            }
                                        }
                                    }
                                    // The list gets the .wav path, so callers see the format that
                                    // was actually written.
                                    chunkPath = fallbackChunkPath;
                                }
                                finally
                                {
                                    // Gecici bolunmus WAV dosyasini sil
                                    if (File.Exists(tempWav))
                                    {
                                        // Runs whether encoding succeeded or fell back to WAV.
                                        try { File.Delete(tempWav); } catch { }
                                    }
                                }
                            }
                            else
                            {
                                // Parça WAV verisi taşır, uzantısı da .wav olur (ör. kayit_1.m4a değil kayit_1.wav).
                                chunkPath = Path.ChangeExtension(chunkPath, ".wav");
                                // Reads on from the shared reader at the position set above, for
                                // bytesToRead bytes.
                                using (var writer = new WaveFileWriter(chunkPath, reader.WaveFormat))
                                {
                                    byte[] buffer = new byte[1048576];
                                    long remaining = bytesToRead;
                                    while (remaining > 0)
                                    {
                                        int read = reader.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                                        if (read == 0) break;
                                        writer.Write(buffer, 0, read);
                                        remaining -= read;
                                    }
                                }
                            }

                            chunks.Add(chunkPath);
                        }
                    }
                    progressHandler?.Report($"Dosya {numParts} parçaya başarıyla bölündü.");
                    return chunks;
                }
                catch (Exception ex)
                {
                    progressHandler?.Report($"Ses dosyası bölme hatası: {ex.Message}");
                    // With no piece written yet, the caller gets the source path as the only entry
                    // and no exception.
                    if (chunks.Count == 0)
                    {
                        chunks.Add(audioPath);
                    }
                    else
                    {
                        // Yarım kalan parça listesi tam gibi dönmez: yazılan parçalar silinir, hata çağırana iletilir.
                        CleanupLongAudioChunks(chunks);
                        // Rethrowing inside Task.Run faults the task, so the awaiting caller sees
                        // the original exception once the partial pieces are deleted.
                        throw;
                    }
                    return chunks;
                }
            });
        }

        /// <summary>
        /// Copies the stretch from startSeconds to startSeconds + durationSeconds of the decoded
        /// audio into a new WAV, checking the token before each 1 MiB block. A start beyond the end
        /// gives an empty WAV rather than an error.
        /// </summary>
        public static void WriteAudioRangeToWave(
            string sourcePath,
            string destinationPath,
            double startSeconds,
            double durationSeconds,
            CancellationToken cancellationToken)
        {
            using var reader = new AudioFileReader(sourcePath);
            int blockAlign = reader.WaveFormat.BlockAlign;
            long bytesPerSecond = reader.WaveFormat.AverageBytesPerSecond;

            long startBytePos = (long)(startSeconds * bytesPerSecond);
            // Rounds down to a whole sample frame so reading never begins inside one. With
            // BlockAlign 8 and 352,800 bytes per second, 0.0001 s gives 35 bytes, which is trimmed
            // to 32.
            startBytePos -= startBytePos % blockAlign;
            // Clamped to the stream length, so a start past the end leaves nothing to read.
            reader.Position = Math.Min(startBytePos, reader.Length);

            long bytesToRead = (long)(durationSeconds * bytesPerSecond);
            bytesToRead -= bytesToRead % blockAlign;
            // Also limited by what is left after the start, so a range running past the end stops
            // at the end.
            long remaining = Math.Min(bytesToRead, reader.Length - reader.Position);
            var buffer = new byte[1024 * 1024];

            using var writer = new WaveFileWriter(destinationPath, reader.WaveFormat);
            while (remaining > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int toRead = (int)Math.Min(buffer.Length, remaining);
                int read = reader.Read(buffer, 0, toRead);
                if (read <= 0) break;
                writer.Write(buffer, 0, read);
                remaining -= read;
            }
        }

        /// <summary>
        /// Deletes each listed file, then each of their folders that is now completely empty.
        /// Folders that still hold anything stay, all failures are ignored, and folder names
        /// compare case-insensitively, so each folder is tried once.
        /// </summary>
        public static void CleanupLongAudioChunks(IEnumerable<string> chunkFiles)
        {
            if (chunkFiles == null) return;
            var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in chunkFiles)
            {
                if (string.IsNullOrWhiteSpace(file)) continue;
                try
                {
                    var directory = Path.GetDirectoryName(file);
                    if (!string.IsNullOrWhiteSpace(directory)) directories.Add(directory);
                    if (File.Exists(file)) File.Delete(file);
                }
                catch { }
            }

            foreach (var directory in directories)
            {
                try
                {
                    // Directory.Delete without recursion only removes an empty folder, and the
                    // check before it skips folders that still have entries.
                    if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
                    {
                        Directory.Delete(directory);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// The length comes from the caller and is not measured here, and every piece is a 96 kbps
        /// MP3 in a new folder under AppTempRoot\LongAudio. On success the caller owns the files
        /// and can remove them and their folder with CleanupLongAudioChunks. On any failure,
        /// including cancellation during the loop, the pieces and folder are deleted and the
        /// exception is rethrown.
        /// </summary>
        public async Task<List<string>> CreateLongAudioChunksAsync(
            string audioPath,
            double totalDurationSeconds,
            IProgress<string> progressCallback,
            CancellationToken cancellationToken,
            int chunkSeconds = LONG_AUDIO_CHUNK_SECONDS)
        {
            // A zero or negative piece length is replaced by 900 seconds before it is used as a
            // divisor.
            if (chunkSeconds <= 0)
            {
                chunkSeconds = LONG_AUDIO_CHUNK_SECONDS;
            }

            // The token also goes to Task.Run, so a token cancelled before the work starts cancels
            // the task without creating the work folder.
            return await Task.Run(() =>
            {
                var chunks = new List<string>();
                var workDir = Path.Combine(
                    Path.GetTempPath(),
                    "CytaNor",
                    "LongAudio",
                    Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(workDir);

                try
                {
                    // At least one part is made, even for a zero length. Example: 2,000 seconds
                    // with 900-second parts gives ceil(2.22) = 3 parts, the last covering 200
                    // seconds.
                    int totalParts = Math.Max(1, (int)Math.Ceiling(totalDurationSeconds / chunkSeconds));
                    for (int part = 0; part < totalParts; part++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        double startSeconds = part * (double)chunkSeconds;
                        double currentDuration = Math.Min(
                            chunkSeconds,
                            totalDurationSeconds - startSeconds);
                        string safeBaseName = Path.GetFileNameWithoutExtension(audioPath);
                        // Three-digit numbering such as part_001 keeps the names sorting in order
                        // up to 999 parts.
                        var tempWavPath = Path.Combine(workDir, $"{safeBaseName}_part_{part + 1:000}.wav");
                        var chunkMp3Path = Path.Combine(workDir, $"{safeBaseName}_part_{part + 1:000}.mp3");

                        progressCallback?.Report($"Bölüm {part + 1}/{totalParts} hazırlanıyor...");
                        AudioProcessingService.WriteAudioRangeToWave(
                            audioPath,
                            tempWavPath,
                            startSeconds,
                            currentDuration,
                            cancellationToken);

                        using (var chunkReader = new AudioFileReader(tempWavPath))
                        {
                            MediaFoundationEncoder.EncodeToMp3(
                                chunkReader,
                                chunkMp3Path,
                                AudioProcessingService.LONG_AUDIO_CHUNK_MP3_BITRATE);
                        }

                        // The WAV is removed before the size check, so only MP3 files gather in
                        // the folder. A missing or empty MP3 becomes an IOException and leads to
                        // the cleanup below.
                        File.Delete(tempWavPath);
                        if (!File.Exists(chunkMp3Path) || new FileInfo(chunkMp3Path).Length == 0)
                        {
                            throw new IOException($"Bölüm {part + 1} oluşturulamadı.");
                        }
                        chunks.Add(chunkMp3Path);
                    }

                    return chunks;
                }
                catch
                {
                    // Deletes the MP3s collected so far, then the whole work folder recursively,
                    // which also takes any WAV left by the part that failed.
                    AudioProcessingService.CleanupLongAudioChunks(chunks);
                    try
                    {
                        if (Directory.Exists(workDir)) Directory.Delete(workDir, true);
                    }
                    catch { }
                    throw;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Root of the per-run folders: CleanupOrphanedTempFiles ages out folders below it, and
        /// IsInAppTempDirectory tests paths against it.
        /// </summary>
        public static string AppTempRoot =>
            Path.Combine(Path.GetTempPath(), "CytaNor");

        /// <summary>
        /// Each call creates a new GUID-named folder under AppTempRoot\Extracted, so videos with
        /// the same name never collide. Only the folder is created, not the file; talk.mp4 gives
        /// talk_audio.mp3 inside it.
        /// </summary>
        public static string CreateExtractedAudioTempPath(string videoPath)
        {
            string dir = Path.Combine(AppTempRoot, "Extracted", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string baseName = Path.GetFileNameWithoutExtension(videoPath);
            if (string.IsNullOrWhiteSpace(baseName)) baseName = "video";
            return Path.Combine(dir, baseName + "_audio.mp3");
        }

        /// <summary>
        /// Çıkarılan sesi temp klasörden alıp videonun yanına kaydeder.
        /// Çakışmada "_audio (2)", "_audio (3)"… şeklinde dener.
        /// </summary>
        public static string SaveExtractedAudioNextToSource(string videoPath, string extractedAudioPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(videoPath) || string.IsNullOrWhiteSpace(extractedAudioPath)
                    || !File.Exists(extractedAudioPath))
                {
                    return null;
                }

                string dir = Path.GetDirectoryName(Path.GetFullPath(videoPath));
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;

                string baseName = Path.GetFileNameWithoutExtension(videoPath);
                if (string.IsNullOrWhiteSpace(baseName)) baseName = "video";
                string ext = Path.GetExtension(extractedAudioPath);
                if (string.IsNullOrWhiteSpace(ext)) ext = ".mp3";

                // Tries talk_audio.mp3, then talk_audio (2).mp3, and so on up to (999). When all
                // 999 names exist, the method returns null.
                for (int i = 1; i <= 999; i++)
                {
                    string fileName = (i == 1)
                        ? baseName + "_audio" + ext
                        : $"{baseName}_audio ({i}){ext}";
                    string dest = Path.Combine(dir, fileName);
                    if (File.Exists(dest)) continue;
                    try
                    {
                        // With overwrite false, a file that appears between the check and the copy
                        // raises IOException instead of being replaced, and the filter moves on to
                        // the next name. Any other error ends the search through the outer catch.
                        File.Copy(extractedAudioPath, dest, overwrite: false);
                        return dest;
                    }
                    catch (IOException) when (File.Exists(dest))
                    {
                    }
                }
            }
            catch (Exception)
            {
                // Kaynak dizine yazılamadıysa sessiz geç (ör. salt okunur ağ yolu).
            }

            return null;
        }

        /// <summary>
        /// The trailing separator added to the root makes a sibling such as CytaNorOld fail the
        /// prefix test. The root itself, given without a trailing separator, does not count as
        /// inside. Invalid paths return false.
        /// </summary>
        public static bool IsInAppTempDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                string full = Path.GetFullPath(path);
                string root = Path.GetFullPath(AppTempRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// In the default credit estimate, durations above 1,800 seconds are charged per 900-second
        /// piece. 96,000 bit/s is the MP3 rate of long-audio pieces.
        /// </summary>
        public const int LONG_AUDIO_BATCH_THRESHOLD_SECONDS = 1800;
        public const int LONG_AUDIO_CHUNK_SECONDS = 900;
        public const int LONG_AUDIO_CHUNK_MP3_BITRATE = 96000;

        /// <summary>
        /// 7,200 and 3,600 seconds are the piece lengths used by the two-hour and hourly split
        /// methods.
        /// </summary>
        public const int ADVANCED_AUDIO_BATCH_THRESHOLD_SECONDS = 7200;
        public const int ADVANCED_AUDIO_CHUNK_SECONDS = 3600;

        /// <summary>
        /// 90 × 1,024 × 1,024 = 94,371,840 bytes.
        /// </summary>
        public const long MAX_DIRECT_UPLOAD_BYTES = 90L * 1024L * 1024L;

        /// <summary>
        /// Uses the 1,800-second threshold and 900-second pieces.
        /// </summary>
        public static int EstimateRequiredCredits(double durationSeconds, int creditMultiplier = 1)
        {
            return EstimateRequiredCredits(durationSeconds, creditMultiplier, LONG_AUDIO_BATCH_THRESHOLD_SECONDS, LONG_AUDIO_CHUNK_SECONDS);
        }

        /// <summary>
        /// Charges whole minutes, rounded up, times the multiplier, and above the threshold rounds
        /// each piece separately. Example: 1,700 seconds costs ceil(28.33) = 29. 2,000 seconds
        /// becomes 900 + 900 + 200 seconds, so 15 + 15 + 4 = 34. Pieces of 900 seconds are whole
        /// minutes, so this equals rounding the total, while other piece lengths can add a minute
        /// per piece.
        /// </summary>
        public static int EstimateRequiredCredits(double durationSeconds, int creditMultiplier, int thresholdSeconds, int chunkSeconds)
        {
            if (durationSeconds <= 0)
            {
                return 0;
            }

            // A multiplier below 1 counts as 1, and the piece-length check below keeps the loop
            // step positive.
            if (creditMultiplier < 1)
            {
                creditMultiplier = 1;
            }

            if (chunkSeconds <= 0)
            {
                chunkSeconds = LONG_AUDIO_CHUNK_SECONDS;
            }

            if (durationSeconds <= thresholdSeconds)
            {
                return (int)Math.Ceiling(durationSeconds / 60.0) * creditMultiplier;
            }

            int required = 0;
            // Each step covers one piece, and the last piece is whatever remains after the full
            // ones.
            for (double startSeconds = 0; startSeconds < durationSeconds; startSeconds += chunkSeconds)
            {
                double partDuration = Math.Min(chunkSeconds, durationSeconds - startSeconds);
                required += (int)Math.Ceiling(partDuration / 60.0);
            }

            return required * creditMultiplier;
        }

        // Yetim (orphan) gecici dosyalari ve klasorleri temizler:
        // 30 dakikadan eski olanlar silinir.
        public static void CleanupOrphanedTempFiles()
        {
            try
            {
                string tempDir = Path.GetTempPath();
                // Eski dosya tipleri (dogrudan %TEMP%)
                try
                {
                    // Matches the loose CytaNor_Temp files that extraction and MP3 splitting put
                    // in the temp folder root, judged by last write time in local time.
                    string[] legacy = Directory.GetFiles(tempDir, "CytaNor_Temp*");
                    DateTime cutoff = DateTime.Now.AddMinutes(-30);
                    foreach (string filePath in legacy)
                    {
                        try
                        {
                            var fi = new FileInfo(filePath);
                            if (fi.LastWriteTime < cutoff) File.Delete(filePath);
                        }
                        catch { }
                    }
                }
                catch { }

                // Uygulamaya ozel temp klasoru ve altindaki tum alt klasorler
                try
                {
                    string root = AppTempRoot;
                    if (Directory.Exists(root))
                    {
                        DateTime cutoff = DateTime.Now.AddMinutes(-30);

                        // Lists folders at every depth below AppTempRoot but never the root
                        // itself. Deleting an old folder removes everything under it, and later
                        // entries that no longer exist fail silently.
                        foreach (string dir in Directory.GetDirectories(root, "*", SearchOption.AllDirectories))
                        {
                            try
                            {
                                var di = new DirectoryInfo(dir);
                                if (di.LastWriteTime < cutoff) Directory.Delete(dir, recursive: true);
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }
            catch (Exception ex)
            {
                // Only this outer catch writes to the console, because each inner step already
                // swallows its own errors.
                Console.WriteLine($"Geçici dosya temizleme hatası: {ex.Message}");
            }
        }
    }
}
