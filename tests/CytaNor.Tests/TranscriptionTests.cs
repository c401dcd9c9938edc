using System.Text.RegularExpressions;
using CytaNor.Services.Api;
using CytaNor.Services.Media;

namespace CytaNor.Tests;

public class TranscriptionTests
{
    // J9: a picked file is uploaded, transcribed and shown with its counts and the new balance.
    [Fact]
    public void TranscribeOneFileShowsTextAndBalance()
    {
        var client = Fixtures.SignedIn();
        string file = Fixtures.Speech("Hello world. This is a test of the transcription service.", ".mp3");
        Ui.Run(() =>
        {
            var form = new TranscriptionForm(client);
            form.Show();
            Ui.Call(form, "HandleSelectedFile", file);
            Transcribe(form);
            Assert.Matches("[A-Za-z]{2,}", Ui.Get<TextBox>(form, "txtTranscription").Text);
            Assert.Matches(@"^Kalan Kredi: \d+[.,]0 ▾$", Ui.Get<Button>(form, "btnDropDown").Text);
        });
    }

    // J9: a balance below the estimate, from the service or, with the service down, from the cache,
    // offers to buy credit and stops; an unknown one (signed out) asks first.
    [Fact]
    public void BalanceIsCheckedBeforeTheRun()
    {
        var low = Fixtures.SignedIn("low@example.com");
        var down = new ApiClient("http://127.0.0.1:9/api"); // same saved session
        var signedOut = new ApiClient("http://127.0.0.1:9/api");
        signedOut.ClearAuthInfo();
        string file = Fixtures.Silence(70);
        const string Short = "Ses dosyanız için yeterli krediniz bulunmuyor.", Cancelled = "İşlem yetersiz kredi nedeniyle iptal edildi";
        try
        {
            Ui.Answer = DialogResult.No;
            Ui.Run(() =>
            {
                foreach (var (client, question, stop) in new[]
                {
                    (low, Short, Cancelled), (down, Short, Cancelled),
                    (signedOut, "Kredi bakiyeniz şu anda doğrulanamadı.", "İşlem kullanıcı tarafından durduruldu (kredi doğrulanamadı).")
                })
                {
                    var form = new TranscriptionForm(client);
                    form.Show();
                    Ui.Call(form, "HandleSelectedFile", file);
                    Ui.Call(form, "StartTranscription");
                    var status = Ui.Get<Label>(form, "lblStatus");
                    Assert.True(Ui.Until(() => status.Text == stop, 30), status.Text);
                    Assert.StartsWith(question, Ui.Dialogs.Last());
                }
            });
        }
        finally { Ui.Answer = DialogResult.Yes; }
    }

    // J8: advanced mode doubles the estimate and the charge; time and speaker labels come back in
    // the text and the record, which also holds the file's SHA-256.
    [Fact]
    public void OptionsReachTheService()
    {
        var client = Fixtures.SignedIn();
        double before = client.GetCreditInfo().GetAwaiter().GetResult().credit;
        int id = 0;
        string hashText = "";
        Ui.Run(() =>
        {
            var form = new TranscriptionForm(client);
            form.Show();
            Ui.Call(form, "HandleSelectedFile", Fixtures.Speech("Good morning. The options travel with the file.", ".m4a"));
            var mode = Ui.Get<Label>(form, "_lblModeDescription");
            Assert.EndsWith("tahmini kredi: 1.", mode.Text);
            Ui.Get<RadioButton>(form, "_rbAdvancedMode").Checked = true;
            Assert.EndsWith("tahmini kredi: 2.", mode.Text);
            Ui.Get<CheckBox>(form, "chkSpeakerLabels").Checked = true;
            Ui.Get<CheckBox>(form, "chkTimeLabels").Checked = true;

            Transcribe(form);
            Assert.Matches(@"^\[00:00:\d\d\] Şahıs 1: [A-Za-z]", Ui.Get<TextBox>(form, "txtTranscription").Text);
            id = Ui.Get<List<int>>(form, "_lastTranscriptionIds").Single();
            hashText = Ui.Get<Label>(form, "_lblSourceHash").Text;
        });
        var record = client.History.GetDetailAsync(id).GetAwaiter().GetResult();
        Assert.True(record.SpeakerLabelsEnabled);
        Assert.StartsWith("SHA-256: " + record.SourceSha256 + " ", hashText);
        Assert.Equal(before - 2, client.GetCreditInfo().GetAwaiter().GetResult().credit);
    }

    // J10: a recording over 30 minutes is split; when a later part fails, the finished part is shown
    // and saved under Documents/Ses Döküm Pro/Kısmi Dökümler.
    [Fact]
    public void LongRecordingSplitAndPartialResultSaved()
    {
        var client = Fixtures.SignedIn();
        string file = LongMedia.Recording();
        Ui.Run(() =>
        {
            var form = new TranscriptionForm(client);
            form.Show();
            Ui.Call(form, "HandleSelectedFile", file);
            Assert.EndsWith("tahmini kredi: 31.", Ui.Get<Label>(form, "_lblModeDescription").Text);
            Ui.Call(form, "StartTranscription");
            var status = Ui.Get<Label>(form, "lblStatus");
            Assert.True(Ui.Until(() => Ui.Dialogs.LastOrDefault()?.StartsWith("1/3 bölüm tamamlandı; sonraki bölüm başarısız oldu.") == true, 180), status.Text);
            string message = Ui.Dialogs.Last();
            string saved = Regex.Match(message, @"Kısmi döküm kaydedildi: (.+?\.txt)\.").Groups[1].Value;
            Assert.Contains(Path.Combine("Ses Döküm Pro", "Kısmi Dökümler", "long1803_kismi_dokum_"), saved);
            string partial = File.ReadAllText(saved);
            File.Delete(saved);
            Assert.Matches("[A-Za-z]{2,}", partial);
            Assert.Equal(partial.Trim(), Ui.Get<TextBox>(form, "txtTranscription").Text.Replace("\r\n", "\n").Trim());
        });
    }

    // J13: the speaker labels are listed and renamed in the text; a one-record result then lights
    // the web-save button, while a result of several records is renamed on each record at the service.
    [Fact]
    public void RenameSpeakersOnScreenAndAtService()
    {
        var client = Fixtures.SignedIn();
        var runner = new MediaTranscriptionRunner(client, new AudioProcessingService());
        var other = runner.SubmitAsync(Fixtures.Speech("Another part of the same meeting."),
            new TranscriptionOptions { SpeakerLabels = true }, null, CancellationToken.None).GetAwaiter().GetResult();
        var names = new Queue<string>(new[] { "Ali", "Veli" });
        List<string> listed = new();
        Ui.OnDialog = d =>
        {
            listed = d.Controls.OfType<Label>().Skip(1).Select(l => l.Text).ToList();
            d.Controls.OfType<TextBox>().First().Text = names.Dequeue();
            d.Controls.OfType<Button>().First(b => b.Text == "Uygula").PerformClick();
        };
        Ui.Run(() =>
        {
            var form = new TranscriptionForm(client);
            form.Show();
            Ui.Get<CheckBox>(form, "chkSpeakerLabels").Checked = true;
            Ui.Call(form, "HandleSelectedFile", Fixtures.Speech("Hello world. Speakers get their names.", ".mp3"));
            Transcribe(form);
            var text = Ui.Get<TextBox>(form, "txtTranscription");
            var save = Ui.Get<Button>(form, "_btnSaveToServer");
            Assert.False(save.Enabled);

            Ui.Call(form, "ShowRenameSpeakersDialog");
            Assert.Equal(new[] { "Şahıs 1" }, listed);
            Assert.StartsWith("Ali: ", text.Text);
            Assert.DoesNotContain("Şahıs 1", text.Text);
            Assert.True(save.Visible && save.Enabled);

            var ids = Ui.Get<List<int>>(form, "_lastTranscriptionIds");
            ids.Add(other.Parts[0].TranscriptionId);
            string otherText = Off(() => runner.CompleteAsync(other, null, CancellationToken.None)).Text;
            text.Text = Off(() => client.History.GetDetailAsync(ids[0])).Text + "\n\n" + otherText;
            Ui.Call(form, "ShowRenameSpeakersDialog");
            Assert.False(save.Visible);
            Assert.True(Ui.Until(() => ids.All(id => Off(() => client.History.GetDetailAsync(id)).Text.StartsWith("Veli: ")), 10));
        });
        Ui.OnDialog = null;
    }

    // J14: edits saved from the main window are what the service's record then holds; a failed save
    // says so and leaves the button lit for a retry.
    [Fact]
    public void SavedEditsReachTheRecord()
    {
        var client = Fixtures.SignedIn();
        Ui.Run(() =>
        {
            var form = new TranscriptionForm(client);
            form.Show();
            Ui.Call(form, "HandleSelectedFile", Fixtures.Speech("Hello world. Corrections go back to the web.", ".mp3"));
            Transcribe(form);
            var text = Ui.Get<TextBox>(form, "txtTranscription");
            var save = Ui.Get<Button>(form, "_btnSaveToServer");
            var status = Ui.Get<Label>(form, "lblStatus");
            Assert.True(save.Visible);
            Assert.False(save.Enabled);

            text.Text += "\nDüzeltilmiş satır.";
            save.PerformClick();
            Assert.True(Ui.Until(() => status.Text.StartsWith("Düzeltmeleriniz kaydedildi."), 10), status.Text);
            Assert.False(save.Enabled);
            int id = Ui.Get<List<int>>(form, "_lastTranscriptionIds").Single();
            Assert.Equal(text.Text, Off(() => client.History.GetDetailAsync(id)).Text);

            client.ClearAuthInfo();
            text.Text += " Bir daha.";
            save.PerformClick();
            Assert.True(Ui.Until(() => status.Text == "Web'e kaydedilemedi.", 10), status.Text);
            Assert.True(save.Enabled);
        });
    }

    // J15: Kopyala puts the text on screen, edits included, on the clipboard and says so.
    [Fact]
    public void CopyPutsTextOnClipboard()
    {
        Ui.Run(() =>
        {
            var form = new TranscriptionForm(new ApiClient());
            form.Show();
            var text = Ui.Get<TextBox>(form, "txtTranscription");
            text.Text = "Şahıs 1: Merhaba.\nŞahıs 2: Hoş geldiniz.";
            Ui.Get<Button>(form, "btnCopy").PerformClick();
            Assert.Equal(text.Text, Clipboard.GetText());
            Assert.Equal("Metin panoya kopyalandı.", Ui.Get<Label>(form, "lblStatus").Text);
        });
    }

    // J17: "Dökümlerim" lists the records with date, file, length and status and finds them by name;
    // an unfinished record is refused, a completed one opens into the main window.
    [Fact]
    public void HistoryListsRecordsAndOpensCompletedOne()
    {
        var client = Fixtures.SignedIn();
        string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
        string dir = MediaTests.TempDir();
        string done = Path.Combine(dir, $"gecmis_{tag}.wav"), silent = Path.Combine(dir, $"gecmis_{tag}_sessiz.mp3");
        File.Copy(Fixtures.Speech("Hello world. This record is in the history."), done);
        File.Copy(Fixtures.Silence(3), silent);
        var runner = new MediaTranscriptionRunner(client, new AudioProcessingService());
        runner.SubmitAsync(silent, null, null, CancellationToken.None).GetAwaiter().GetResult();
        string doneText = runner.TranscribeAsync(done, new TranscriptionOptions(), null, CancellationToken.None).GetAwaiter().GetResult().Text;
        // The silent record fails (and its credit returns) before the list is read.
        for (int i = 0; i < 150 && !client.History.GetPageAsync(1, 20, tag).GetAwaiter().GetResult().Items.Any(r => r.Status == "failed"); i++)
            Thread.Sleep(200);

        HistoryForm? history = null;
        List<string[]> rows = new();
        Ui.OnDialog = d => history ??= d as HistoryForm;
        Ui.Run(() =>
        {
            var form = new TranscriptionForm(client);
            form.Show();
            bool busy = false, searched = false;
            var driver = new System.Windows.Forms.Timer { Interval = 100 };
            driver.Tick += (s, e) =>
            {
                if (history == null || busy) return;
                busy = true;
                var list = Ui.Get<ListView>(history, "_list");
                string info = Ui.Get<Label>(history, "_lblStatus").Text;
                if (!searched && info.StartsWith("Toplam"))
                {
                    Ui.Get<TextBox>(history, "_txtSearch").Text = tag;
                    searched = true;
                }
                else if (searched && info == "Toplam 2 döküm · açmak için çift tıklayın")
                {
                    driver.Stop();
                    rows = list.Items.Cast<ListViewItem>()
                        .Select(r => r.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(c => c.Text).ToArray()).ToList();
                    foreach (string name in new[] { silent, done })
                    {
                        list.Items.Cast<ListViewItem>().Single(r => r.SubItems[1].Text == Path.GetFileName(name)).Selected = true;
                        Ui.Call(history, "OpenSelected");
                    }
                }
                busy = false;
            };
            driver.Start();
            Ui.Call(form, "ShowHistory");
            var status = Ui.Get<Label>(form, "lblStatus");
            Assert.True(Ui.Until(() => status.Text == "Geçmişten açıldı: " + Path.GetFileName(done), 10), status.Text);
            Assert.Equal(doneText.Replace("\r\n", "\n"), Ui.Get<TextBox>(form, "txtTranscription").Text.Replace("\r\n", "\n"));
            Assert.True(Ui.Get<Button>(form, "_btnSaveToServer").Visible);
        });
        Ui.OnDialog = null;

        Assert.Equal(2, rows.Count);
        Assert.Matches(@"^\d\d\.\d\d\.\d{4} \d\d:\d\d$", rows[0][0]);
        Assert.Equal(new[] { Path.GetFileName(done), "Tamamlandı" }, new[] { rows[0][1], rows[0][3] });
        Assert.Matches(@"^0:0[1-9]$", rows[0][2]);
        Assert.Equal(Path.GetFileName(silent), rows[1][1]);
        Assert.Equal("Başarısız", rows[1][3]);
        Assert.Contains("Yalnız tamamlanmış dökümler açılabilir.", Ui.Dialogs);
    }

    // J17: the history is searched by file name and paged, newest first.
    [Fact]
    public void HistorySearchesAndPages()
    {
        var client = Fixtures.SignedIn("unverified@example.com"); // its own history; the refunds land on it
        string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
        string dir = MediaTests.TempDir();
        var runner = new MediaTranscriptionRunner(client, new AudioProcessingService());
        for (int i = 1; i <= 3; i++)
        {
            string file = Path.Combine(dir, $"sayfa_{tag}_{i}.wav");
            File.Copy(Fixtures.Silence(1, ".wav"), file);
            runner.SubmitAsync(file, null, null, CancellationToken.None).GetAwaiter().GetResult();
        }
        var first = client.History.GetPageAsync(1, 2, tag).GetAwaiter().GetResult();
        var second = client.History.GetPageAsync(2, 2, tag).GetAwaiter().GetResult();
        Assert.Equal((1, 2, 3), (first.Page, first.TotalPages, first.Total));
        Assert.Equal(new[] { $"sayfa_{tag}_3.wav", $"sayfa_{tag}_2.wav" }, first.Items.Select(i => i.FileName));
        Assert.Equal((2, $"sayfa_{tag}_1.wav"), (second.Page, second.Items.Single().FileName));
        Assert.Equal(0, client.History.GetPageAsync(1, 2, tag + "yok").GetAwaiter().GetResult().Total);

        // A search typed while a page is still loading runs once that load is over.
        Ui.Run(() =>
        {
            var history = new HistoryForm(client.History, null);
            Ui.Set(history, "_loading", true);
            Ui.Get<TextBox>(history, "_txtSearch").Text = tag;
            Ui.Wait(0.6);
            Ui.Set(history, "_loading", false);
            Assert.True(Ui.Until(() => Ui.Get<ListView>(history, "_list").Items.Count == 3, 10));
        });
    }

    // The run's end is read from the form's state and counts: under Mono a progress report posted just
    // before a step that completes synchronously can land after the final status line.
    private static void Transcribe(TranscriptionForm form)
    {
        Ui.Call(form, "StartTranscription");
        var status = Ui.Get<Label>(form, "lblStatus");
        Assert.True(Ui.Until(() => !Ui.Get<bool>(form, "_isProcessing"), 90), status.Text);
        Assert.True(Ui.Get<Label>(form, "lblStats").Text.StartsWith("Kelime: "), status.Text);
    }

    /// <summary>Awaits a service call away from the UI thread, whose context the call would otherwise need.</summary>
    private static T Off<T>(Func<Task<T>> call) => Task.Run(call).GetAwaiter().GetResult();
}
