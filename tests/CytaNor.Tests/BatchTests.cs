using CytaNor.Services.Api;
using DocumentFormat.OpenXml.Packaging;

namespace CytaNor.Tests;

public class BatchTests
{
    // J21: an unsupported file is marked and skipped; Başlat queues and collects the spoken files
    // (a video through its extracted sound); Kaydet writes one DOCX with a numbered section each.
    [Fact]
    public void BatchTranscribesFilesAndSavesOneDocx()
    {
        var client = Fixtures.SignedIn();
        string dir = MediaTests.TempDir();
        string audio = Path.Combine(dir, "toplanti.wav"), video = Path.Combine(dir, "sunum.mp4"), bad = Path.Combine(dir, "notlar.xyz");
        File.Copy(Fixtures.Speech("Hello world. The first file of the batch."), audio);
        File.Copy(Fixtures.Speech("Good morning. The second file is a video.", ".mp4"), video);
        File.WriteAllText(bad, "not audio");
        string docx = Path.Combine(dir, "toplu.docx");
        string body = "";
        Ui.Run(() =>
        {
            var batch = new BatchTranscriptionForm(client, new[] { audio, video, bad }, new TranscriptionOptions());
            batch.Show();
            var rows = Ui.Get<ListView>(batch, "_list").Items;
            var status = Ui.Get<Label>(batch, "_lblStatus");
            Assert.Equal("Desteklenmeyen dosya türü", rows[2].SubItems[1].Text);
            Assert.Equal("2 dosya dökülecek · 1 dosya desteklenmiyor · başlatmak için 'Başlat'a basın", status.Text);

            Ui.Get<Button>(batch, "_btnStart").PerformClick();
            Assert.True(Ui.Until(() => Ui.Get<bool>(batch, "_finished"), 120), status.Text);
            Assert.Equal("Tamamlandı: 2 · Desteklenmeyen: 1", status.Text);
            Assert.True(File.Exists(Path.Combine(dir, "sunum_audio.mp3")));

            Ui.OnDialog = d =>
            {
                d.Controls.OfType<ComboBox>().First(c => c.Text.EndsWith(".docx") && !c.Text.Contains("*")).Text = docx;
                d.Controls.OfType<Button>().First(b => b.Text == "Save").PerformClick();
            };
            Ui.Get<Button>(batch, "_btnSave").PerformClick();
            Assert.Equal("Kaydedildi: " + docx, status.Text);
        });
        Ui.OnDialog = null;

        using (var doc = WordprocessingDocument.Open(docx, false))
            body = string.Join("\n", doc.MainDocumentPart!.Document.Body!.Elements().Select(e => e.InnerText));
        Assert.Matches(@"\n1\. toplanti\.wav\n[^\n]*[A-Za-z]{2,}", body);
        Assert.Matches(@"\n2\. sunum\.mp4\n[^\n]*[A-Za-z]{2,}", body);
        Assert.Contains("Dökülemeyen: notlar.xyz.", body);
    }

    // J21: İptal during a run stops it; the file being sent and the ones still waiting end cancelled
    // and there is nothing to save.
    [Fact]
    public void CancelStopsTheBatch()
    {
        var client = Fixtures.SignedIn();
        string[] files = { Fixtures.Speech("Cancel me."), Fixtures.Speech("Cancel me too.") };
        Ui.Run(() =>
        {
            var batch = new BatchTranscriptionForm(client, files, new TranscriptionOptions());
            batch.Show();
            Ui.Get<Button>(batch, "_btnStart").PerformClick();
            Ui.Get<Button>(batch, "_btnCancel").PerformClick();
            Assert.True(Ui.Until(() => Ui.Get<bool>(batch, "_finished"), 30));
            Assert.Equal("Tamamlandı: 0 · İptal: 2", Ui.Get<Label>(batch, "_lblStatus").Text);
            Assert.All(Ui.Get<ListView>(batch, "_list").Items.Cast<ListViewItem>(), r => Assert.Equal("İptal edildi", r.SubItems[1].Text));
            Assert.False(Ui.Get<Button>(batch, "_btnSave").Enabled);
        });
    }

    // J10/J21: a long file's parts are queued together and collected; when the middle part fails,
    // the other parts' texts are joined with the last part's times moved to 30:00 and kept as partial.
    [Fact]
    public void LongFileEndsPartialWithJoinedShiftedText()
    {
        var client = Fixtures.SignedIn();
        var runner = new MediaTranscriptionRunner(client, new CytaNor.Services.Media.AudioProcessingService());
        var submitted = runner.SubmitAsync(LongMedia.Recording(), new TranscriptionOptions { TimeLabels = true }, null, CancellationToken.None)
            .GetAwaiter().GetResult();
        Assert.Equal(3, submitted.TotalParts);
        Assert.Equal(3, submitted.Parts.Count);

        var partial = Assert.Throws<PartialMediaTranscriptionException>(
            () => runner.CompleteAsync(submitted, null, CancellationToken.None).GetAwaiter().GetResult());
        Assert.Equal(2, partial.CompletedParts);
        Assert.StartsWith("2/3 bölüm tamamlandı.", partial.Message);
        Assert.Matches(@"^\[00:00:0\d\] [A-Za-z][^\n]*(\n[^\n]+)*\n\n\[00:30:0\d\] [A-Za-z]", partial.PartialText);
    }
}
