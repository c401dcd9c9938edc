using System.Diagnostics;
using System.Security.Cryptography;
using CytaNor.Services.Api;
using CytaNor.Services.Media;

namespace CytaNor.Tests;

public class MediaTests
{
    // J6: a picked file shows its SHA-256 (a click copies it), the credit estimate and a loaded player.
    [Fact]
    public void PickedFileShowsHashEstimateAndPlayer()
    {
        string file = Fixtures.Speech("Picking a file shows its fingerprint.");
        string hash;
        using (var sha = SHA256.Create())
            hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
        Ui.Run(() =>
        {
            var form = new TranscriptionForm(new ApiClient());
            form.Show();
            Ui.Call(form, "HandleSelectedFile", file);
            var hashLabel = Ui.Get<Label>(form, "_lblSourceHash");
            Assert.True(Ui.Until(() => hashLabel.Text.StartsWith("SHA-256: " + hash), 10), hashLabel.Text);
            Assert.EndsWith("tahmini kredi: 1.", Ui.Get<Label>(form, "_lblModeDescription").Text);
            Assert.True(Ui.Get<Button>(form, "btnPlayPause").Enabled);
            Assert.Matches(@"^00:00:00 / 00:00:0[1-9]$", Ui.Get<Label>(form, "lblPlayerStatus").Text);

            Ui.Call(hashLabel, "OnClick", EventArgs.Empty);
            Assert.Equal(hash, Clipboard.GetText());
            Assert.Equal("SHA-256 özeti panoya kopyalandı.", Ui.Get<Label>(form, "lblStatus").Text);
        });
    }

    // J6: an unsupported file is refused with the warning whether picked or dropped, an upper-case
    // extension is accepted, and several dropped files open the batch window.
    [Fact]
    public void DropAndPickFollowExtensionRules()
    {
        string dir = TempDir();
        string bad = Path.Combine(dir, "notes.xyz");
        File.WriteAllText(bad, "not audio");
        string upper = Path.Combine(dir, "KAYIT.WAV");
        File.Copy(Fixtures.Speech("Upper case names are fine."), upper);
        Ui.Run(() =>
        {
            var form = new TranscriptionForm(new ApiClient());
            form.Show();
            int dialogs = Ui.Dialogs.Count;
            Ui.Call(form, "HandleSelectedFile", bad);
            Assert.StartsWith("Seçilen dosya formatı desteklenmiyor.", Ui.Dialogs.Last());
            Assert.Null(Ui.Get<string>(form, "_filePath"));

            Assert.Equal(DragDropEffects.None, Drag(form, "Form_DragEnter", bad));
            Assert.Equal(DragDropEffects.Copy, Drag(form, "Form_DragEnter", bad, upper));
            Drag(form, "Form_DragDrop", bad);
            Assert.Equal(dialogs + 2, Ui.Dialogs.Count);
            Drag(form, "Form_DragDrop", upper);
            Assert.Equal(upper, Ui.Get<string>(form, "_filePath"));
            Assert.True(Ui.Get<Button>(form, "btnTranscribe").Enabled);

            int rows = 0;
            Ui.OnDialog = d => { rows = Ui.Get<ListView>(d, "_list").Items.Count; d.Close(); };
            Drag(form, "Form_DragDrop", upper, bad);
            Assert.True(Ui.Until(() => rows == 2, 10));
        });
        Ui.OnDialog = null;
    }

    // J7: a picked video is converted in the background, "<name>_audio.mp3" is saved beside it and
    // played; a video without readable sound gets the error dialog.
    [Fact]
    public void VideoIsConvertedBesideItAndBrokenVideoReported()
    {
        string dir = TempDir();
        string video = Path.Combine(dir, "clip.mp4");
        File.Copy(Fixtures.Speech("The sound of this video becomes a file.", ".mp4"), video);
        string broken = Path.Combine(dir, "broken.mp4");
        File.WriteAllText(broken, "not a video");
        Ui.Run(() =>
        {
            var form = new TranscriptionForm(new ApiClient());
            form.Show();
            var status = Ui.Get<Label>(form, "lblStatus");
            Ui.Call(form, "HandleSelectedFile", video);
            Assert.StartsWith("Video dosyası seçtiniz.", Ui.Dialogs.Last());
            Ui.Call(form, "TranscriptionForm_KeyDown", form, new KeyEventArgs(Keys.Control | Keys.Enter));
            Assert.False(Ui.Get<bool>(form, "_isProcessing")); // no run on the video while it converts
            // Read from the player rather than the status line, which a late progress report can overwrite under Mono.
            Assert.True(Ui.Until(() => Ui.Get<Button>(form, "btnPlayPause").Enabled, 60), status.Text);
            string saved = Path.Combine(dir, "clip_audio.mp3");
            Assert.InRange(new AudioProcessingService().GetAudioDuration(saved), 1, 10);
            Assert.True(Ui.Get<Button>(form, "btnTranscribe").Enabled);
            Assert.EndsWith("tahmini kredi: 1.", Ui.Get<Label>(form, "_lblModeDescription").Text);

            Ui.Call(form, "HandleSelectedFile", broken);
            Assert.True(Ui.Until(() => Ui.Dialogs.Last().StartsWith("Bu video dosyasından ses çıkarılamadı."), 30), status.Text);
        });
    }

    // J10: a long recording is cut into MP3 parts of the chunk length, removed again after use.
    [Fact]
    public async Task LongAudioIsCutIntoMp3Parts()
    {
        string file = Fixtures.Speech("One two three four five six seven eight nine ten eleven twelve.");
        var audio = new AudioProcessingService();
        double total = audio.GetAudioDuration(file);
        List<string> parts = await audio.CreateLongAudioChunksAsync(file, total, null, CancellationToken.None, 2);

        Assert.Equal((int)Math.Ceiling(total / 2), parts.Count);
        Assert.All(parts, p => Assert.Equal(".mp3", Path.GetExtension(p)));
        Assert.InRange(audio.GetAudioDuration(parts[0]), 1.9, 2.15);
        Assert.NotEqual(File.ReadAllBytes(parts[0]), File.ReadAllBytes(parts[1]));
        Assert.InRange(parts.Sum(audio.GetAudioDuration), total - 0.1, total + 0.1 * parts.Count);
        AudioProcessingService.CleanupLongAudioChunks(parts);
        Assert.False(Directory.Exists(Path.GetDirectoryName(parts[0])));

        // The hourly split writes WAV data, so parts of an .m4a are named .wav.
        List<string> hours = await audio.SplitAudioFileByHourAsync(Fixtures.Silence(3601, ".m4a"));
        Assert.Equal(new[] { ".wav", ".wav" }, hours.Select(Path.GetExtension));
        AudioProcessingService.CleanupLongAudioChunks(hours);
    }

    // J10: advanced mode sends a 30-minute file whole (standard mode splits it, see the partial
    // tests) and a short file over 90 MB is re-encoded first; the service, with too little credit to
    // start, names the credit each upload needs, which matches the client's estimate.
    [Fact]
    public async Task SplitFollowsModeAndSizeRules()
    {
        var runner = new MediaTranscriptionRunner(Fixtures.SignedIn("low@example.com"), new AudioProcessingService());
        async Task<(List<string> Log, string Error)> Submit(string file, string mode)
        {
            var log = new Log();
            var error = await Assert.ThrowsAnyAsync<Exception>(
                () => runner.SubmitAsync(file, new TranscriptionOptions { Mode = mode }, log, CancellationToken.None));
            return (log.Items, error.Message);
        }

        var (log, error) = await Submit(LongMedia.Recording(), TranscriptionOptions.ModeAdvanced);
        Assert.DoesNotContain(log, m => m.StartsWith("Uzun kayıt"));
        int estimate = new TranscriptionOptions { Mode = TranscriptionOptions.ModeAdvanced }.EstimateRequiredCredits(1803);
        Assert.Equal(62, estimate);
        Assert.Contains($"Yetersiz kredi. Gerekli: {estimate} dk", error);

        (log, error) = await Submit(LongMedia.Big(), TranscriptionOptions.ModeStandard);
        Assert.Contains("Büyük dosya yükleme için sıkıştırılıyor...", log);
        Assert.DoesNotContain(log, m => m.StartsWith("Uzun kayıt"));
        Assert.Contains("Gerekli: 5 dk", error);
    }

    // J11: play moves the time label and slider, the slider seeks, stop rewinds, and double-clicking
    // a timed transcript line plays from that time.
    [Fact]
    public void PlayerPlaysSeeksAndPlaysFromLine()
    {
        string file = Fixtures.Speech("One, two, three, four, five, six, seven, eight, nine, ten.");
        Ui.Run(() =>
        {
            var form = new TranscriptionForm(new ApiClient());
            form.Show();
            Ui.Call(form, "HandleSelectedFile", file);
            var player = Ui.Get<AudioPlayerService>(form, "_audioPlayerService");
            var play = Ui.Get<Button>(form, "btnPlayPause");
            var time = Ui.Get<Label>(form, "lblPlayerStatus");
            var slider = Ui.Get<TrackBar>(form, "trackBarAudio");
            var status = Ui.Get<Label>(form, "lblStatus");
            int finished = 0;
            player.PlaybackFinished += (s, e) => finished++;

            play.PerformClick();
            Assert.Equal("⏸", play.Text);
            Assert.True(Ui.Until(() => time.Text.StartsWith("00:00:01") && slider.Value > 0, 5), time.Text);
            play.PerformClick();
            Assert.Equal("▶", play.Text);
            Assert.False(player.IsPlaying);

            slider.Value = 50;
            Ui.Call(form, "TrackBarAudio_Scroll", slider, EventArgs.Empty);
            Assert.InRange(player.CurrentTime.TotalSeconds / player.TotalTime.TotalSeconds, 0.48, 0.52);
            Ui.Get<Button>(form, "btnStop").PerformClick();
            Assert.Equal(TimeSpan.Zero, player.CurrentTime);
            Assert.Equal(0, slider.Value);
            Ui.Wait(0.3);
            Assert.Equal(0, finished); // a stop partway is no finish

            var text = Ui.Get<TextBox>(form, "txtTranscription");
            text.Text = "Şahıs 1: Başlık.\n[00:00:02] Şahıs 1: İki saniye.";
            text.SelectionStart = text.Text.IndexOf("İki");
            Ui.Call(form, "TxtTranscription_DoubleClick", text, EventArgs.Empty);
            Assert.True(player.IsPlaying);
            Assert.InRange(player.CurrentTime.TotalSeconds, 2, 2.6);
            Assert.Equal("Kayıt 00:00:02 anından çalıyor.", status.Text);
            Assert.True(Ui.Until(() => finished == 1, 10)); // reaching the end is one
            text.SelectionStart = 0;
            Ui.Call(form, "TxtTranscription_DoubleClick", text, EventArgs.Empty);
            Assert.StartsWith("Bu satırın kayıttaki zamanı bilinmiyor", status.Text);
        });
    }

    private static DragDropEffects Drag(Form form, string handler, params string[] files)
    {
        var args = new DragEventArgs(new DataObject(DataFormats.FileDrop, files), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.None);
        Ui.Call(form, handler, form, args);
        return args.Effect;
    }

    internal static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "cytanor-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private sealed class Log : IProgress<string>
    {
        public readonly List<string> Items = new();
        public void Report(string value) { lock (Items) Items.Add(value); }
    }
}

/// <summary>Recordings past the split rules, made once with ffmpeg.</summary>
internal static class LongMedia
{
    private static readonly string Dir = Path.Combine(Path.GetTempPath(), "cytanor-test-media");

    /// <summary>
    /// 30 min 3 s of 16 kHz WAV: speech at the start and in the last seconds, silence between, so
    /// of its three parts (900 s, 900 s, 3 s) the first and last speak and the middle one is silent.
    /// </summary>
    public static string Recording() => Make("long1803.wav",
        $"-i \"{Fixtures.Speech("Hello world. This is the first part of a long recording.")}\" " +
        $"-i \"{Fixtures.Speech("Good morning. The end.")}\" -filter_complex " +
        "\"[0]aresample=16000,apad=whole_dur=1800[a];[1]aresample=16000[b];[a][b]concat=n=2:v=0:a=1\" -ac 1");

    /// <summary>Over 90 MB yet under the split threshold: 250 s of 48 kHz stereo float silence.</summary>
    public static string Big() => Make("big250.wav", "-f lavfi -i anullsrc=r=48000:cl=stereo -t 250 -c:a pcm_f32le");

    private static string Make(string name, string input)
    {
        string target = Path.Combine(Dir, name);
        if (File.Exists(target)) return target;
        Directory.CreateDirectory(Dir);
        string temp = target + ".tmp.wav";
        using (var process = Process.Start(new ProcessStartInfo("ffmpeg", $"-y -loglevel error {input} \"{temp}\"") { UseShellExecute = false })!)
        {
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }
        File.Move(temp, target);
        return target;
    }
}
