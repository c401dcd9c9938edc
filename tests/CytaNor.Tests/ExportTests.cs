using CytaNor.Services.Media;
using DocumentFormat.OpenXml.Packaging;

namespace CytaNor.Tests;

public class ExportTests
{
    private const string Timed = "[00:00:01] Şahıs 1: Merhaba.\n[00:00:04] Şahıs 2: Hoş geldiniz.";
    private const string Hash = "ab12cd34";

    private static string TempFile(string extension)
        => Path.Combine(Path.GetTempPath(), "export_" + Guid.NewGuid().ToString("N") + extension);

    // J16: the Word file carries the source name as title, the text and the SHA-256 block.
    [Fact]
    public void DocxHasTitleTextAndHashBlock()
    {
        string path = TempFile(".docx");
        new ExportService().SaveAsDocx(path, Timed, "kayit.mp3", Hash);
        using var doc = WordprocessingDocument.Open(path, false);
        string body = doc.MainDocumentPart!.Document.Body!.InnerText;
        Assert.Contains("kayit.mp3", body);
        Assert.Contains("Hoş geldiniz.", body);
        Assert.Contains(Hash, body);
    }

    // J16: the text file ends with the source and hash footer; without a hash there is none.
    [Fact]
    public void TxtFooterOnlyWithHash()
    {
        string path = TempFile(".txt");
        new ExportService().SaveAsTxt(path, ExportService.AppendSourceHashFooter(Timed, "kayit.mp3", Hash));
        Assert.EndsWith("---\nKaynak dosya: kayit.mp3\nSHA-256: " + Hash, File.ReadAllText(path));
        Assert.Equal(Timed, ExportService.AppendSourceHashFooter(Timed, "kayit.mp3", null));
    }

    // J16: subtitles take each timed line as a cue ending where the next starts; VTT uses dots.
    [Fact]
    public void SubtitlesTimeEachLine()
    {
        string srt = ExportService.BuildSrt(Timed);
        Assert.Equal(
            "1\r\n00:00:01,000 --> 00:00:04,000\r\nŞahıs 1: Merhaba.\r\n\r\n" +
            "2\r\n00:00:04,000 --> 00:00:07,000\r\nŞahıs 2: Hoş geldiniz.\r\n\r\n", srt);
        string vtt = ExportService.BuildVtt(Timed);
        Assert.StartsWith("WEBVTT", vtt);
        Assert.Contains("00:00:01.000 --> 00:00:04.000", vtt);
    }

    // J10: a later part's time labels move to its place in the whole recording.
    [Fact]
    public void OffsetTimestampsShiftsLabelsAndRanges()
    {
        Assert.Equal("[00:30:05] a [00:30:10-00:30:12] b",
            ExportService.OffsetTimestamps("[00:00:05] a [00:10-00:12] b", 1800));
        Assert.Null(ExportService.ParseTimestampSeconds("1:2:3:4"));
    }
}
