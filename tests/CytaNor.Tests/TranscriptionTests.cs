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
            Ui.Call(form, "StartTranscription");
            var status = Ui.Get<Label>(form, "lblStatus");
            Assert.True(Ui.Until(() => status.Text.StartsWith("Ses dökümü tamamlandı"), 90), status.Text);

            Assert.Matches("[A-Za-z]{2,}", Ui.Get<TextBox>(form, "txtTranscription").Text);
            Assert.StartsWith("Kelime: ", Ui.Get<Label>(form, "lblStats").Text);
            Assert.Matches(@"^Kalan Kredi: \d+[.,]0 ▾$", Ui.Get<Button>(form, "btnDropDown").Text);
        });
    }
}
