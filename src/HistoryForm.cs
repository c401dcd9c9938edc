/*
 * Shows the user's past transcriptions in a dialog, twenty rows at a time, fetched from
 * HistoryService by page number and search text. Typing restarts a 400 ms timer whose tick goes
 * back to page one and calls LoadAsync, and the paging buttons call it too. The _loading flag
 * stops loads from overlapping and, through UpdateButtons, disables paging and opening while a
 * request runs. Opening a completed row puts its Id in SelectedId and closes the dialog with
 * DialogResult.OK.
 */
using CytaNor.Services.Api;

namespace CytaNor;

public class HistoryForm : Form
{
    private const int PageSize = 20;

    private static readonly Color PrimaryColor = Color.FromArgb(37, 99, 235);
    private static readonly Color PrimaryLight = Color.FromArgb(239, 246, 255);
    private static readonly Color TextMuted = Color.FromArgb(100, 116, 139);

    private readonly HistoryService _history;
    private readonly Action? _openWebHistory;
    private readonly TextBox _txtSearch;
    private readonly ListView _list;
    private readonly Button _btnPrev;
    private readonly Button _btnNext;
    private readonly Button _btnOpen;
    private readonly Button _btnWeb;
    private readonly Button _btnClose;
    private readonly Label _lblPage;
    private readonly Label _lblStatus;
    private readonly System.Windows.Forms.Timer _searchDelay;

    /// <summary>
    /// _page is 1-based. Each successful load overwrites it and _totalPages, so the Prev/Next
    /// guards and the page label use the values the service last reported.
    /// </summary>
    private int _page = 1;
    private int _totalPages = 1;
    private bool _loading;

    /// <summary>Çift tıklanan/açılan kaydın Id'si. DialogResult OK ise geçerli.</summary>
    public int SelectedId { get; private set; }

    public HistoryForm(HistoryService history, Action? openWebHistory)
    {
        _history = history;
        _openWebHistory = openWebHistory;

        Text = "Dökümlerim";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(760, 520);
        MinimumSize = new Size(620, 420);
        Font = new Font("Segoe UI", 9.5f);
        BackColor = Color.FromArgb(248, 250, 252);
        KeyPreview = true;

        _txtSearch = new TextBox
        {
            Location = new Point(16, 16),
            Size = new Size(728, 26),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };

        // Her tuşta sunucuya gitmemek için 400ms gecikmeli arama.
        _searchDelay = new System.Windows.Forms.Timer { Interval = 400 };
        _searchDelay.Tick += async (s, e) =>
        {
            _searchDelay.Stop();
            // LoadAsync skips while a page is still loading, so the search waits for another tick.
            if (_loading) { _searchDelay.Start(); return; }
            // A new search changes the result set, so paging restarts from the first page instead
            // of keeping a page number that may no longer exist.
            _page = 1;
            await LoadAsync();
        };
        // Stopping and restarting the timer means a search fires only after 400 ms pass with no
        // keystroke.
        _txtSearch.TextChanged += (s, e) =>
        {
            _searchDelay.Stop();
            _searchDelay.Start();
        };

        _list = new ListView
        {
            Location = new Point(16, 52),
            Size = new Size(728, 380),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HideSelection = false,
            GridLines = false
        };
        _list.Columns.Add("Tarih", 140);
        _list.Columns.Add("Dosya", 380);
        _list.Columns.Add("Süre", 80, HorizontalAlignment.Right);
        _list.Columns.Add("Durum", 110);
        _list.DoubleClick += (s, e) => OpenSelected();
        _list.SelectedIndexChanged += (s, e) => UpdateButtons();
        // The other three columns are fixed at 140, 80 and 110, and 4 more pixels are kept spare.
        // With a 728 px client width the file column gets 728 − 334 = 394, and it never gets less
        // than 160.
        _list.Resize += (s, e) =>
        {
            // Dosya adı sütunu kalan genişliği doldurur.
            _list.Columns[1].Width = Math.Max(160,
                _list.ClientSize.Width - 140 - 80 - 110 - 4);
        };

        _btnPrev = MakeButton("◀ Önceki", 16, 96, AnchorStyles.Bottom | AnchorStyles.Left);
        _btnNext = MakeButton("Sonraki ▶", 118, 96, AnchorStyles.Bottom | AnchorStyles.Left);
        _lblPage = new Label
        {
            Location = new Point(222, 452),
            Size = new Size(120, 22),
            ForeColor = TextMuted,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left
        };

        _btnWeb = MakeButton("Web'de aç", 430, 100, AnchorStyles.Bottom | AnchorStyles.Right);
        _btnOpen = MakeButton("Aç", 536, 100, AnchorStyles.Bottom | AnchorStyles.Right);
        _btnClose = MakeButton("Kapat", 642, 100, AnchorStyles.Bottom | AnchorStyles.Right);
        _btnOpen.BackColor = PrimaryColor;
        _btnOpen.ForeColor = Color.White;

        _lblStatus = new Label
        {
            Location = new Point(16, 488),
            Size = new Size(728, 22),
            ForeColor = TextMuted,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };

        _btnPrev.Click += async (s, e) => { if (_page > 1) { _page--; await LoadAsync(); } };
        _btnNext.Click += async (s, e) => { if (_page < _totalPages) { _page++; await LoadAsync(); } };
        _btnOpen.Click += (s, e) => OpenSelected();
        _btnWeb.Click += (s, e) => _openWebHistory?.Invoke();
        _btnClose.Click += (s, e) => Close();

        // Esc triggers Kapat and Enter triggers Aç, so Enter opens the selected row through the
        // same path as a double-click.
        CancelButton = _btnClose;
        AcceptButton = _btnOpen;

        Controls.AddRange(new Control[]
        {
            _txtSearch, _list, _btnPrev, _btnNext, _lblPage, _btnWeb, _btnOpen, _btnClose, _lblStatus
        });

        // The first load starts on Shown, after the window is visible, so the loading status
        // appears while the request runs.
        Shown += async (s, e) => await LoadAsync();
        FormClosed += (s, e) => _searchDelay.Dispose();
    }

    /// <summary>
    /// Builds a flat button in the form's blue-on-light style, 32 px high. It is internal and
    /// static, so it can be called without an instance from elsewhere in the assembly.
    /// </summary>
    internal static Button MakeButton(string text, int x, int width, AnchorStyles anchor, int y = 446)
    {
        Button button = new Button
        {
            Text = text,
            Location = new Point(x, y),
            Size = new Size(width, 32),
            Anchor = anchor,
            FlatStyle = FlatStyle.Flat,
            BackColor = PrimaryLight,
            ForeColor = PrimaryColor,
            Cursor = Cursors.Hand,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold)
        };
        button.FlatAppearance.BorderColor = Color.FromArgb(191, 219, 254);
        return button;
    }

    private async Task LoadAsync()
    {
        // A call made while another is in progress is dropped, not queued, which is why the search
        // tick retries instead.
        if (_loading) { return; }
        _loading = true;
        _lblStatus.Text = "Yükleniyor…";
        UpdateButtons();

        try
        {
            HistoryPage result = await _history.GetPageAsync(_page, PageSize, _txtSearch.Text);
            // The service's page number and page count replace the requested values, so if it
            // answers with a different page, the label and buttons follow its answer.
            _page = result.Page;
            _totalPages = result.TotalPages;

            // BeginUpdate and EndUpdate keep the list from redrawing on every added row. Each row
            // keeps its HistoryItem in Tag for OpenSelected to read.
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (HistoryItem item in result.Items)
            {
                ListViewItem row = new ListViewItem(FormatDate(item.CreatedAt)) { Tag = item };
                row.SubItems.Add(item.FileName);
                row.SubItems.Add(FormatDuration(item.DurationSeconds));
                row.SubItems.Add(StatusText(item.Status));
                if (item.Status != "completed")
                {
                    row.ForeColor = TextMuted;
                }
                _list.Items.Add(row);
            }
            _list.EndUpdate();

            _lblPage.Text = $"Sayfa {_page} / {_totalPages}";
            // With zero results the message depends on whether search text is present. Otherwise
            // result.Total is shown with the double-click hint.
            _lblStatus.Text = result.Total == 0
                ? (string.IsNullOrWhiteSpace(_txtSearch.Text) ? "Henüz döküm yok." : "Aramayla eşleşen döküm yok.")
                : $"Toplam {result.Total} döküm · açmak için çift tıklayın";
        }
        catch (Exception ex)
        {
            // When GetPageAsync throws, nothing after it runs, so the list and page values from
            // the last successful load stay as they were and only the status line shows the error.
            _lblStatus.Text = "Geçmiş yüklenemedi: " + ex.Message;
        }
        finally
        {
            // This is reset in finally, so a failed load neither leaves the buttons disabled nor
            // blocks later loads.
            _loading = false;
            UpdateButtons();
        }
    }

    private void OpenSelected()
    {
        if (_list.SelectedItems.Count == 0 || !(_list.SelectedItems[0].Tag is HistoryItem item))
        {
            return;
        }
        if (item.Status != "completed")
        {
            MessageBox.Show(this, "Yalnız tamamlanmış dökümler açılabilir.", "Dökümlerim",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        SelectedId = item.Id;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void UpdateButtons()
    {
        _btnPrev.Enabled = !_loading && _page > 1;
        _btnNext.Enabled = !_loading && _page < _totalPages;
        _btnOpen.Enabled = !_loading && _list.SelectedItems.Count == 1;
    }

    /// <summary>"2026-07-19T14:03:22+03:00" → "19.07.2026 14:03".</summary>
    private static string FormatDate(string raw)
    {
        // The string is parsed with the invariant culture, and an offset in it turns the result
        // into local machine time. Text that doesn't parse is shown exactly as received.
        if (!DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out DateTime dt))
        {
            return raw;
        }
        return dt.ToString("dd.MM.yyyy HH:mm", new System.Globalization.CultureInfo("tr-TR"));
    }

    /// <summary>89.48 → "1:29", 3725 → "1:02:05".</summary>
    private static string FormatDuration(double seconds)
    {
        if (seconds <= 0)
        {
            return "-";
        }
        // Seconds are rounded first, so 59.6 becomes 60 and prints "1:00". From 3600 on, the hour
        // field is added, e.g. "1:00:00".
        TimeSpan span = TimeSpan.FromSeconds(Math.Round(seconds));
        return span.TotalHours >= 1 ? span.ToString(@"h\:mm\:ss") : span.ToString(@"m\:ss");
    }

    /// <summary>
    /// Known server states get Turkish labels, any other non-empty value is shown raw, and null or
    /// empty becomes "-".
    /// </summary>
    private static string StatusText(string status) => status switch
    {
        "completed" => "Tamamlandı",
        "processing" => "İşleniyor",
        "failed" => "Başarısız",
        _ when !string.IsNullOrEmpty(status) => status,
        _ => "-"
    };
}
