/*
 * Checks the main window's transcript search: typing a term counts its case-insensitive matches
 * and selects the first, and MoveSearch steps through them, wrapping past either end.
 */
namespace CytaNor.Tests;

public class ResultToolsTests
{
    // J12: matches are counted and stepped through with wrap-around; a missing term says so.
    [Fact]
    public void SearchCountsStepsAndWraps()
    {
        Ui.Run(() =>
        {
            var form = new TranscriptionForm(new ApiClient());
            form.Show();
            var text = Ui.Get<TextBox>(form, "txtTranscription");
            text.Text = "Ali geldi.\r\nVeli gitti.\r\nali yine geldi.";
            var search = Ui.Get<TextBox>(form, "_txtSearch");
            var count = Ui.Get<Label>(form, "_lblSearchCount");

            // "ALI" matches both "Ali" and "ali" but not "Veli", so the count is 2.
            search.Text = "ALI";
            Assert.Equal("1 / 2", count.Text);
            Assert.Equal(0, text.SelectionStart);
            Ui.Call(form, "MoveSearch", 1);
            Assert.Equal("2 / 2", count.Text);
            Assert.Equal(text.Text.LastIndexOf("ali"), text.SelectionStart);
            // Stepping forward from the last match (2 / 2) wraps back to the first.
            Ui.Call(form, "MoveSearch", 1);
            Assert.Equal("1 / 2", count.Text);
            Ui.Call(form, "MoveSearch", -1);
            Assert.Equal("2 / 2", count.Text);

            search.Text = "Ayşe";
            Assert.Equal("Sonuç yok", count.Text);
        });
    }
}
