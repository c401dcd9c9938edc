// Speech recognition for the stand-in: ffprobe measures, ffmpeg converts to 16 kHz mono WAV and
// Debian's pocketsphinx_continuous (default en-us model) recognises it with word times. Words are
// grouped into transcript lines at pauses, in the form the desktop client parses:
// "[hh:mm:ss] Şahıs 1: words" (time and speaker parts only when asked for).
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace PortalServer;

public sealed record Word(string Text, double Start, double End);

public static class Recognizer
{
    private const double PauseSeconds = 0.5;
    private const int MaxWordsPerLine = 12;
    public const string SpeakerLabel = "Şahıs 1";

    private static readonly Regex WordLine = new(@"^(\S+)\s+(\d+(?:\.\d+)?)\s+(\d+(?:\.\d+)?)\s+(-?\d+(?:\.\d+)?(?:e-?\d+)?)$");

    public static async Task<(int Code, string Out, string Err)> RunAsync(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        p.StandardInput.Close();
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        return (p.ExitCode, await stdout, await stderr);
    }

    /// <summary>Length in seconds as ffprobe reads it; 0 when the file is not readable media with sound.</summary>
    public static async Task<double> MeasureAsync(string path)
    {
        var (code, output, _) = await RunAsync("ffprobe", "-v", "error", "-select_streams", "a:0",
            "-show_entries", "format=duration:stream=codec_type", "-of", "default=nw=1", path);
        if (code != 0 || !output.Contains("codec_type=audio")) return 0;
        var m = Regex.Match(output, @"duration=([\d.]+)");
        return m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0;
    }

    /// <summary>Recognised words with their times; throws when the audio cannot be decoded.</summary>
    public static async Task<List<Word>> RecognizeAsync(string audioPath)
    {
        string wav = Path.Combine(Path.GetTempPath(), "portal-" + Guid.NewGuid().ToString("N") + ".wav");
        try
        {
            var conv = await RunAsync("ffmpeg", "-nostdin", "-v", "error", "-y", "-i", audioPath,
                "-vn", "-ar", "16000", "-ac", "1", "-c:a", "pcm_s16le", wav);
            if (conv.Code != 0 || !File.Exists(wav))
                throw new InvalidOperationException("ffmpeg: " + conv.Err.Trim());

            var rec = await RunAsync("pocketsphinx_continuous", "-infile", wav, "-time", "yes", "-logfn", "/dev/null");
            if (rec.Code != 0)
                throw new InvalidOperationException("pocketsphinx: exit " + rec.Code);
            return ParseWords(rec.Out);
        }
        finally
        {
            try { File.Delete(wav); } catch { }
        }
    }

    /// <summary>Reads "word start end confidence" lines; skips markers and strips "(2)" alternates.</summary>
    public static List<Word> ParseWords(string output)
    {
        var words = new List<Word>();
        foreach (var raw in output.Split('\n'))
        {
            var m = WordLine.Match(raw.Trim());
            if (!m.Success) continue;
            string w = m.Groups[1].Value;
            if (w.StartsWith('<') || w.StartsWith('[')) continue; // <s>, </s>, <sil>, [NOISE], [SPEECH]…
            w = Regex.Replace(w, @"\(\d+\)$", "");
            if (w.Length == 0) continue;
            words.Add(new Word(w,
                double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture),
                double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture)));
        }
        return words;
    }

    /// <summary>Lines of the transcript: a new line at a pause of 0.5 s or more, or after 12 words.</summary>
    public static List<Segment> GroupLines(List<Word> words, bool speakerLabels)
    {
        var segments = new List<Segment>();
        var current = new List<Word>();
        void Flush()
        {
            if (current.Count == 0) return;
            string text = string.Join(" ", current.Select(w => w.Text));
            text = char.ToUpperInvariant(text[0]) + text[1..];
            segments.Add(new Segment
            {
                StartMs = (long)Math.Round(current[0].Start * 1000),
                EndMs = (long)Math.Round(current[^1].End * 1000),
                Speaker = speakerLabels ? SpeakerLabel : null,
                Text = text
            });
            current.Clear();
        }
        foreach (var w in words)
        {
            if (current.Count > 0 && (w.Start - current[^1].End >= PauseSeconds || current.Count >= MaxWordsPerLine))
                Flush();
            current.Add(w);
        }
        Flush();
        return segments;
    }

    /// <summary>"[00:01:05] Şahıs 1: text" — the time part with time labels, the speaker part with speaker labels.</summary>
    public static string FormatLine(Segment s, bool timeLabels)
    {
        string line = "";
        if (timeLabels)
        {
            var t = TimeSpan.FromSeconds(Math.Floor(s.StartMs / 1000.0));
            line += $"[{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}] ";
        }
        if (!string.IsNullOrEmpty(s.Speaker)) line += s.Speaker + ": ";
        return line + s.Text;
    }

    public static string FormatText(IEnumerable<Segment> segments, bool timeLabels)
        => string.Join("\n", segments.Select(s => FormatLine(s, timeLabels)));
}

public static class Speakers
{
    // The client's own line-label pattern: optional "[time]", a label of up to four words starting
    // with an uppercase letter, optional "(?)" / "[çoklu]" marks, then a colon followed by space.
    private static readonly Regex LineLabel = new(
        @"^(?<pre>\s*(?:\[[\d:\s\-–]+\]\s*)?)(?<label>\p{Lu}[\p{L}\d\.]*(?:\s+[\p{L}\d][\p{L}\d\.]*){0,3})(?<post>(?:\s*\(\?\))?(?:\s*\[çoklu\])?\s*:(?=\s))",
        RegexOptions.CultureInvariant);

    /// <summary>Renames the labels of matching lines in one pass (so A→B, B→C does not chain); returns the line count changed.</summary>
    public static (string Text, int Count) Rename(string text, IReadOnlyDictionary<string, string> renames)
    {
        string[] lines = text.Split('\n');
        int count = 0;
        for (int i = 0; i < lines.Length; i++)
        {
            var m = LineLabel.Match(lines[i]);
            if (!m.Success || !renames.TryGetValue(m.Groups["label"].Value.Trim(), out var to)) continue;
            var g = m.Groups["label"];
            lines[i] = lines[i][..g.Index] + to + lines[i][(g.Index + g.Length)..];
            count++;
        }
        return (string.Join("\n", lines), count);
    }
}
