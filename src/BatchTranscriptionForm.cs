/*
 * Shows a dialog that transcribes a list of files in two passes. First every supported file is
 * submitted to the service queue through MediaTranscriptionRunner, then the results are collected
 * one file at a time. Each file is a BatchItem whose ItemState drives its row text and colour
 * through SetState, and progress callbacks only write while the item is still in the phase they
 * were created for. The _started and _finished flags gate the buttons: Start works once, Cancel
 * only while running, and Save only after the run when some item has text, which it combines into
 * one DOCX with a note.
 */
using CytaNor.Services.Api;
using CytaNor.Services.Media;

namespace CytaNor;

/// <summary>
/// Birden fazla dosyanın toplu dökümü: önce her dosya kuyruğa gönderilir, sonra sonuçlar
/// sırayla toplanır; bitenler tek bir DOCX'e kaydedilebilir.
/// </summary>
public class BatchTranscriptionForm : Form
{
    private static readonly Color PrimaryColor = Color.FromArgb(37, 99, 235);
    private static readonly Color TextMuted = Color.FromArgb(100, 116, 139);
    private static readonly Color SuccessColor = Color.FromArgb(22, 163, 74);
    private static readonly Color WarningColor = Color.FromArgb(217, 119, 6);
    private static readonly Color ErrorColor = Color.FromArgb(220, 38, 38);

    /// <summary>
    /// Unsupported is set only in the constructor and never changes. Otherwise an item moves
    /// Waiting → Submitting → Queued → Collecting → Completed or Partial, and Failed or Cancelled
    /// can end either active phase. Items still Waiting or Queued when the run stops become
    /// Cancelled.
    /// </summary>
    private enum ItemState { Unsupported, Waiting, Submitting, Queued, Collecting, Completed, Partial, Failed, Cancelled }

    /// <summary>
    /// Per-file record: the submission handle from pass one is what pass two completes, and Text is
    /// filled only for Completed and Partial items.
    /// </summary>
    private sealed class BatchItem
    {
        public string Path = null!;
        public ListViewItem Row = null!;
        public ItemState State;
        public SubmittedTranscription? Submitted;
        public string? Text;
    }

    private readonly ApiClient _apiClient;
    private readonly TranscriptionOptions _options;
    private readonly AudioProcessingService _audioProcessingService = new AudioProcessingService();
    private readonly ExportService _exportService = new ExportService();
    private readonly List<BatchItem> _items = new List<BatchItem>();
    private readonly ListView _list;
    private readonly Button _btnStart;
    private readonly Button _btnCancel;
    private readonly Button _btnSave;
    private readonly Button _btnClose;
    private readonly Label _lblStatus;

    /// <summary>
    /// Exists only while RunAsync runs and is null before and after, which is why the Cancel button
    /// and FormClosing use ?. on it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set on the first RunAsync and never reset, so a form runs its batch at most once.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Set in RunAsync's finally; UpdateSummary switches from the pre-run count to the result
    /// summary once it is true.
    /// </summary>
    private bool _finished;

    public BatchTranscriptionForm(ApiClient apiClient, IEnumerable<string> files, TranscriptionOptions options)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _options = options ?? new TranscriptionOptions();

        Text = "Toplu Döküm";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(720, 480);
        MinimumSize = new Size(580, 380);
        Font = new Font("Segoe UI", 9.5f);
        BackColor = Color.FromArgb(248, 250, 252);
        ShowInTaskbar = false;

        _list = new ListView
        {
            Location = new Point(16, 16),
            Size = new Size(688, 378),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HideSelection = false,
            GridLines = false,
            ShowItemToolTips = true
        };
        _list.Columns.Add("Dosya", 260);
        _list.Columns.Add("Durum", 420);
        _list.Resize += (s, e) =>
        {
            // Durum sütunu kalan genişliği doldurur.
            _list.Columns[1].Width = Math.Max(160, _list.ClientSize.Width - 260 - 4);
        };

        foreach (string path in files ?? Enumerable.Empty<string>())
        {
            // Only the extension decides support; an unsupported file still gets a row but is
            // never submitted.
            bool supported = _audioProcessingService.ValidateFileExtension(System.IO.Path.GetExtension(path));
            var item = new BatchItem
            {
                Path = path,
                State = supported ? ItemState.Waiting : ItemState.Unsupported,
                Row = new ListViewItem(System.IO.Path.GetFileName(path)) { ToolTipText = path }
            };
            // Creates the status sub-item so SubItems[1] exists before SetState writes to it.
            item.Row.SubItems.Add(string.Empty);
            _items.Add(item);
            _list.Items.Add(item.Row);
            SetState(item, item.State, supported ? "Bekliyor" : "Desteklenmeyen dosya türü");
        }

        _btnStart = HistoryForm.MakeButton("Başlat", 16, 100, AnchorStyles.Bottom | AnchorStyles.Left, 406);
        _btnCancel = HistoryForm.MakeButton("İptal", 122, 100, AnchorStyles.Bottom | AnchorStyles.Left, 406);
        _btnSave = HistoryForm.MakeButton("Kaydet", 498, 100, AnchorStyles.Bottom | AnchorStyles.Right, 406);
        _btnClose = HistoryForm.MakeButton("Kapat", 604, 100, AnchorStyles.Bottom | AnchorStyles.Right, 406);
        _btnStart.BackColor = PrimaryColor;
        _btnStart.ForeColor = Color.White;

        _lblStatus = new Label
        {
            Location = new Point(16, 448),
            Size = new Size(688, 22),
            ForeColor = TextMuted,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };

        // The handler may fire again while a run is awaiting; RunAsync ignores repeat calls
        // through _started.
        _btnStart.Click += async (s, e) => await RunAsync();
        _btnCancel.Click += (s, e) =>
        {
            // Cancel() bekleyen devamı hemen çalıştırıp özeti yazabilir; bu yüzden metin önce yazılır.
            _btnCancel.Enabled = false;
            _lblStatus.Text = "İptal ediliyor…";
            _cts?.Cancel();
        };
        _btnSave.Click += (s, e) => SaveResults();
        _btnClose.Click += (s, e) => Close();

        // Escape closes the form, and closing cancels a running batch through the FormClosing
        // handler.
        CancelButton = _btnClose;

        Controls.AddRange(new Control[] { _list, _btnStart, _btnCancel, _btnSave, _btnClose, _lblStatus });

        // Çalışma sırasında pencere kapatılırsa toplu döküm iptal edilir.
        FormClosing += (s, e) => _cts?.Cancel();

        UpdateSummary();
        UpdateButtons();
    }

    private async Task RunAsync()
    {
        if (_started)
        {
            return;
        }
        // Set before the first await so a second Start click during the run returns immediately.
        _started = true;
        _cts = new CancellationTokenSource();
        CancellationToken token = _cts.Token;
        UpdateButtons();

        var runner = new MediaTranscriptionRunner(_apiClient, _audioProcessingService);
        // Snapshot of the Waiting items; Unsupported items are left out of both passes.
        List<BatchItem> work = _items.Where(i => i.State == ItemState.Waiting).ToList();

        try
        {
            // 1) Her dosya hazırlanıp kuyruğa gönderilir; sonuç beklenmez.
            for (int i = 0; i < work.Count; i++)
            {
                BatchItem item = work[i];
                // The form may have been closed during the previous await; breaking leaves the
                // rest Waiting, and the finally block marks them Cancelled.
                if (token.IsCancellationRequested || IsDisposed)
                {
                    break;
                }
                _lblStatus.Text = $"Gönderiliyor: {i + 1}/{work.Count}";
                SetState(item, ItemState.Submitting, "Hazırlanıyor…");
                try
                {
                    // The progress sink is tied to Submitting, so reports arriving after the item
                    // turns Queued are dropped.
                    item.Submitted = await runner.SubmitAsync(item.Path, _options, RowProgress(item, ItemState.Submitting), token);
                    SetState(item, ItemState.Queued, "Kuyrukta");
                }
                catch (OperationCanceledException)
                {
                    // Only the current item is marked here; the next iteration sees the cancelled
                    // token and stops the loop.
                    SetState(item, ItemState.Cancelled, "İptal edildi");
                }
                catch (Exception ex)
                {
                    SetState(item, ItemState.Failed, "Başarısız: " + ex.Message);
                }
            }

            // 2) Kuyruktaki işlerin sonuçları sırayla toplanır.
            List<BatchItem> queued = work.Where(i => i.State == ItemState.Queued).ToList();
            for (int i = 0; i < queued.Count; i++)
            {
                BatchItem item = queued[i];
                if (token.IsCancellationRequested || IsDisposed)
                {
                    break;
                }
                _lblStatus.Text = $"Sonuçlar alınıyor: {i + 1}/{queued.Count}";
                SetState(item, ItemState.Collecting, "Sonuç bekleniyor…");
                try
                {
                    // Submitted is never null here because an item becomes Queued only after
                    // SubmitAsync returns its value.
                    MediaTranscriptionResult result = await runner.CompleteAsync(item.Submitted!, RowProgress(item, ItemState.Collecting), token);
                    item.Text = result.Text;
                    SetState(item, ItemState.Completed, "Tamamlandı");
                }
                catch (PartialMediaTranscriptionException ex)
                {
                    // Whatever text the runner recovered is kept, so a partial transcript can
                    // still be saved and is labelled as partial.
                    item.Text = ex.PartialText;
                    SetState(item, ItemState.Partial, "Kısmi: " + ex.Message);
                }
                catch (OperationCanceledException)
                {
                    SetState(item, ItemState.Cancelled, "İptal edildi");
                }
                catch (Exception ex)
                {
                    SetState(item, ItemState.Failed, "Başarısız: " + ex.Message);
                }
            }
        }
        finally
        {
            // İptal edildiğinde sırası gelmemiş dosyalar da iptal sayılır.
            foreach (BatchItem item in work.Where(i => i.State == ItemState.Waiting || i.State == ItemState.Queued))
            {
                SetState(item, ItemState.Cancelled, "İptal edildi");
            }
            // The source is disposed and then nulled so later Cancel clicks or form closing do not
            // touch a disposed source.
            _cts.Dispose();
            _cts = null;
            _finished = true;
            // If the window was closed mid-run, the item states are still updated but the controls
            // are not.
            if (!IsDisposed)
            {
                UpdateSummary();
                UpdateButtons();
            }
        }
    }

    /// <summary>Çalıştırıcının ilerleme mesajlarını, dosya hâlâ o aşamadaysa satırına yazar.</summary>
    private IProgress<string> RowProgress(BatchItem item, ItemState phase)
    {
        return new Progress<string>(message =>
        {
            // Geç gelen mesajlar bitmiş bir satırın durumunu ezmez.
            if (item.State == phase && !IsDisposed && !string.IsNullOrWhiteSpace(message))
            {
                SetState(item, phase, message);
            }
        });
    }

    private void SetState(BatchItem item, ItemState state, string text)
    {
        item.State = state;
        // The state is recorded even on a disposed form so RunAsync's later state checks still see
        // it.
        if (IsDisposed)
        {
            return;
        }
        item.Row.SubItems[1].Text = text;
        item.Row.ToolTipText = item.Path + Environment.NewLine + text;
        // Completed is green, Partial amber, Failed red, Unsupported and Cancelled muted, and the
        // active states use the list's default colour.
        item.Row.ForeColor = state switch
        {
            ItemState.Completed => SuccessColor,
            ItemState.Partial => WarningColor,
            ItemState.Failed => ErrorColor,
            ItemState.Unsupported or ItemState.Cancelled => TextMuted,
            _ => _list.ForeColor
        };
    }

    private void SaveResults()
    {
        // Any item with non-blank text qualifies, including Partial ones; the order follows the
        // original file list.
        List<BatchItem> done = _items.Where(i => !string.IsNullOrWhiteSpace(i.Text)).ToList();
        if (done.Count == 0)
        {
            return;
        }

        using (var dialog = new SaveFileDialog
        {
            Filter = "Word Belgesi (*.docx)|*.docx",
            DefaultExt = "docx",
            AddExtension = true,
            FileName = $"Toplu_Döküm_{DateTime.Now:yyyyMMdd_HHmm}.docx",
            Title = "Toplu dökümü kaydet"
        })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            var sections = done
                .Select(i => new KeyValuePair<string, string>(
                    System.IO.Path.GetFileName(i.Path) + (i.State == ItemState.Partial ? " (kısmi)" : string.Empty),
                    i.Text!))
                .ToList();

            try
            {
                // BuildNote returns null when every file completed.
                _exportService.SaveCombinedDocx(dialog.FileName, sections, BuildNote());
                _lblStatus.Text = "Kaydedildi: " + dialog.FileName;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Dosya kaydedilemedi: " + ex.Message, "Toplu Döküm",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    /// <summary>Kısmen biten ve dökülemeyen dosyaları adlarıyla belirten not; hepsi bittiyse null.</summary>
    private string? BuildNote()
    {
        var notes = new List<string>();
        List<string> partial = _items.Where(i => i.State == ItemState.Partial)
            .Select(i => System.IO.Path.GetFileName(i.Path)).ToList();
        // Anything that is neither Completed nor Partial counts as not transcribed, so
        // Unsupported, Failed and Cancelled files are all listed. Example: a.mp3 Completed, b.txt
        // Unsupported and c.wav Partial give "Kısmen dökülen: c.wav. Dökülemeyen: b.txt."
        List<string> failed = _items.Where(i => i.State != ItemState.Completed && i.State != ItemState.Partial)
            .Select(i => System.IO.Path.GetFileName(i.Path)).ToList();
        if (partial.Count > 0)
        {
            notes.Add("Kısmen dökülen: " + string.Join(", ", partial) + ".");
        }
        if (failed.Count > 0)
        {
            notes.Add("Dökülemeyen: " + string.Join(", ", failed) + ".");
        }
        // Both sentences are joined with one space; null means no note.
        return notes.Count == 0 ? null : string.Join(" ", notes);
    }

    private void UpdateSummary()
    {
        if (!_finished)
        {
            // Example before a run: three files with one unsupported give "2 dosya dökülecek · 1
            // dosya desteklenmiyor · başlatmak için 'Başlat'a basın".
            int supported = _items.Count(i => i.State != ItemState.Unsupported);
            int unsupported = _items.Count - supported;
            _lblStatus.Text = $"{supported} dosya dökülecek"
                + (unsupported > 0 ? $" · {unsupported} dosya desteklenmiyor" : string.Empty)
                + (supported > 0 ? " · başlatmak için 'Başlat'a basın" : string.Empty);
            return;
        }

        // The local function recounts on every call; Completed is always shown, even when it is 0,
        // while the other counts appear only when non-zero.
        int Count(ItemState state) => _items.Count(i => i.State == state);
        var parts = new List<string> { $"Tamamlandı: {Count(ItemState.Completed)}" };
        if (Count(ItemState.Partial) > 0) { parts.Add($"Kısmi: {Count(ItemState.Partial)}"); }
        if (Count(ItemState.Failed) > 0) { parts.Add($"Başarısız: {Count(ItemState.Failed)}"); }
        if (Count(ItemState.Cancelled) > 0) { parts.Add($"İptal: {Count(ItemState.Cancelled)}"); }
        if (Count(ItemState.Unsupported) > 0) { parts.Add($"Desteklenmeyen: {Count(ItemState.Unsupported)}"); }
        _lblStatus.Text = string.Join(" · ", parts);
    }

    private void UpdateButtons()
    {
        bool running = _started && !_finished;
        // Start needs at least one Waiting item, so a list of only unsupported files can never
        // start.
        _btnStart.Enabled = !_started && _items.Any(i => i.State == ItemState.Waiting);
        _btnCancel.Enabled = running;
        // Save requires a finished run and at least one item with text, the same test SaveResults
        // applies.
        _btnSave.Enabled = _finished && _items.Any(i => !string.IsNullOrWhiteSpace(i.Text));
    }
}
