/*
 * Announces an available update with its version, size, date and notes. It offers to install now,
 * to open the download page, or, for optional updates only, to postpone. Installing downloads the
 * installer with ApiClient.DownloadUpdate into the app temp folder and passes the expected
 * SHA-256. It reports the percentage on the slim bar, then launches the verified file through the
 * shell and exits the application. _downloadCts is non-null only during a download: it blocks
 * repeat starts and lets closing the window cancel the download.
 */
using System.Diagnostics;
using CytaNor.Services.Media;

namespace CytaNor;

/// <summary>
/// Yeni sürümü duyurur; "Şimdi Güncelle" kurulum dosyasını SHA-256 doğrulamasıyla programın
/// temp klasörüne indirip başlatır ve programı kapatır.
/// </summary>
public class UpdateForm : Form
{
    private static readonly Color PrimaryColor = Color.FromArgb(37, 99, 235);
    private static readonly Color TextMuted = Color.FromArgb(100, 116, 139);
    private static readonly Color ErrorColor = Color.FromArgb(220, 38, 38);

    private readonly ApiClient _apiClient;
    private readonly VersionInfo _versionInfo;
    private readonly SlimProgressBar _progress;
    private readonly Label _lblStatus;
    private readonly Button _btnUpdate;
    private readonly Button _btnManual;
    private readonly Button _btnLater;

    private CancellationTokenSource? _downloadCts;

    public UpdateForm(ApiClient apiClient, VersionInfo versionInfo, Form owner)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _versionInfo = versionInfo ?? throw new ArgumentNullException(nameof(versionInfo));
        // The owner is set before StartPosition so CenterParent has a parent to centre on.
        Owner = owner;

        Text = "Güncelleme";
        StartPosition = owner != null ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
        ClientSize = new Size(540, 460);
        MinimumSize = new Size(480, 400);
        Font = new Font("Segoe UI", 9.5f);
        BackColor = Color.FromArgb(248, 250, 252);
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;

        Label lblTitle = new Label
        {
            Text = versionInfo.IsMandatory ? "Zorunlu güncelleme mevcut" : "Yeni sürüm mevcut",
            Location = new Point(16, 14),
            Size = new Size(508, 28),
            Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            ForeColor = versionInfo.IsMandatory ? ErrorColor : PrimaryColor,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };

        string details = $"Mevcut sürüm: {VersionInfo.CurrentVersion}    Yeni sürüm: {versionInfo.Version}"
            + Environment.NewLine
            + $"Boyut: {FormatSize(versionInfo.FileSize)}";
        // A default DateTime is treated as an unknown date, and the date is left out.
        if (versionInfo.ReleaseDate != default)
        {
            details += $"    Yayın tarihi: {versionInfo.ReleaseDate:dd.MM.yyyy}";
        }
        Label lblDetails = new Label
        {
            Text = details,
            Location = new Point(16, 46),
            Size = new Size(508, 44),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };

        Label lblNotes = new Label
        {
            Text = "Sürüm notları:",
            Location = new Point(16, 96),
            Size = new Size(200, 20),
            ForeColor = TextMuted
        };
        TextBox txtNotes = new TextBox
        {
            Location = new Point(16, 118),
            Size = new Size(508, 200),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = Color.White,
            Text = string.IsNullOrWhiteSpace(versionInfo.ReleaseNotes)
                ? "Sürüm notu yok."
                : versionInfo.ReleaseNotes.Replace("\r\n", "\n").Replace("\n", Environment.NewLine)
        };

        _progress = new SlimProgressBar
        {
            Location = new Point(16, 330),
            Size = new Size(508, 8),
            Maximum = 100,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            Visible = false
        };

        _lblStatus = new Label
        {
            Location = new Point(16, 346),
            Size = new Size(508, 56),
            ForeColor = TextMuted,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            Text = versionInfo.IsMandatory
                ? "Bu güncelleme zorunludur; programı kullanmaya devam etmek için güncelleyin."
                : string.Empty
        };

        // Zorunlu güncellemede ertelemek sunulmaz; "Manuel İndir" onun yerine geçer.
        _btnManual = HistoryForm.MakeButton("Manuel İndir", versionInfo.IsMandatory ? 272 : 170, 116, AnchorStyles.Bottom | AnchorStyles.Right, 412);
        // Optional layout: Manual 170, Later 292, Update 394. When the update is mandatory, Manual
        // moves to 272 (272 + 116 = 388), taking Later's place beside Update.
        _btnLater = HistoryForm.MakeButton("Daha Sonra", 292, 96, AnchorStyles.Bottom | AnchorStyles.Right, 412);
        _btnUpdate = HistoryForm.MakeButton("Şimdi Güncelle", 394, 130, AnchorStyles.Bottom | AnchorStyles.Right, 412);
        _btnUpdate.BackColor = PrimaryColor;
        _btnUpdate.ForeColor = Color.White;
        _btnLater.Visible = !versionInfo.IsMandatory;

        _btnUpdate.Click += async (s, e) => await DownloadAndInstallAsync();
        _btnManual.Click += (s, e) => OpenDownloadPage();
        _btnLater.Click += (s, e) => Close();

        AcceptButton = _btnUpdate;
        // With no CancelButton, Escape does not close a mandatory update; the title-bar close is
        // handled in FormClosing.
        if (!versionInfo.IsMandatory)
        {
            CancelButton = _btnLater;
        }

        Controls.AddRange(new Control[]
        {
            lblTitle, lblDetails, lblNotes, txtNotes, _progress, _lblStatus, _btnManual, _btnLater, _btnUpdate
        });
        // Odak notlarda olursa metnin tamamı seçili açılır.
        ActiveControl = _btnUpdate;

        // Pencere indirme sırasında kapatılırsa indirme iptal edilir. Zorunlu güncellemenin penceresi
        // kapatılırsa program da kapanır; Mono'da Exit'in tüm döngüleri bitirmesi için pencerenin
        // döngüsünden çıkıldıktan sonra.
        FormClosing += (s, e) =>
        {
            _downloadCts?.Cancel();
            // Only a user close triggers the exit; the Application.Exit call after launching the
            // installer closes with a different reason.
            if (versionInfo.IsMandatory && e.CloseReason == CloseReason.UserClosing)
                SynchronizationContext.Current?.Post(_ => Application.Exit(), null);
        };
    }

    private async Task DownloadAndInstallAsync()
    {
        // A download already in progress makes further clicks do nothing.
        if (_downloadCts != null)
        {
            return;
        }

        // The file name comes from InstallerFileName, and the folder is the shared application
        // temp root.
        string destinationPath = Path.Combine(AudioProcessingService.AppTempRoot, InstallerFileName());
        _downloadCts = new CancellationTokenSource();
        _btnUpdate.Enabled = false;
        _btnManual.Enabled = false;
        _progress.Value = 0;
        _progress.Visible = true;
        SetStatus("Güncelleme indiriliyor…", TextMuted);

        // UI iş parçacığında oluşturulduğu için raporlar pencereye güvenle ulaşır.
        var progress = new Progress<int>(percent =>
        {
            // Reports are dropped after the window is disposed or the download has finished and
            // _downloadCts has been nulled.
            if (IsDisposed || _downloadCts == null) { return; }
            _progress.Value = percent;
            SetStatus($"Güncelleme indiriliyor… %{percent}", TextMuted);
        });

        (bool success, string verifiedTempPath, string errorMessage) result;
        // There is no catch here, so an exception from DownloadUpdate propagates after the finally
        // block clears _downloadCts.
        try
        {
            result = await _apiClient.DownloadUpdate(
                _versionInfo.DownloadUrl, destinationPath, progress, _downloadCts.Token, _versionInfo.Sha256);
        }
        finally
        {
            _downloadCts.Dispose();
            _downloadCts = null;
        }

        // Pencere indirme sırasında kapatıldıysa kurulum başlatılmaz.
        if (IsDisposed || !Visible)
        {
            return;
        }

        // The buttons are re-enabled so the user can retry or switch to the manual download after
        // a failure.
        _btnUpdate.Enabled = true;
        _btnManual.Enabled = true;

        if (!result.success)
        {
            _progress.Visible = false;
            SetStatus(result.errorMessage ?? "Güncelleme indirilemedi.", ErrorColor);
            return;
        }

        // Geç gelen ilerleme raporları yok sayıldığından çubuk burada tamamlanır.
        _progress.Value = 100;
        try
        {
            // The path returned by DownloadUpdate is launched, not destinationPath itself.
            Process.Start(new ProcessStartInfo
            {
                FileName = result.verifiedTempPath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // Ör. Mono/Linux'ta kabuk üzerinden açma desteklenmez; program açık kalır.
            SetStatus($"Kurulum başlatılamadı: {ex.Message}{Environment.NewLine}İndirilen dosya: {result.verifiedTempPath}",
                ErrorColor);
            return;
        }

        SetStatus("Kurulum başlatıldı, program kapatılıyor…", PrimaryColor);
        // Exit is called only after the installer process started successfully.
        Application.Exit();
    }

    private void OpenDownloadPage()
    {
        // When the version info has no download URL, the configured download page is opened
        // instead.
        string url = string.IsNullOrWhiteSpace(_versionInfo.DownloadUrl) ? Config.UpdateDownloadUrl : _versionInfo.DownloadUrl;
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Web sayfası açılırken hata oluştu: " + ex.Message, "Hata",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void SetStatus(string text, Color color)
    {
        _lblStatus.Text = text;
        _lblStatus.ForeColor = color;
    }

    /// <summary>İndirme adresindeki dosya adı; okunamazsa "CytaNor_Setup_{sürüm}.exe".</summary>
    private string InstallerFileName()
    {
        try
        {
            // Using LocalPath leaves out any query string. An address that ends in "/" or whose
            // last segment has no extension falls back to the generated name.
            string name = Path.GetFileName(new Uri(_versionInfo.DownloadUrl).LocalPath);
            if (!string.IsNullOrWhiteSpace(name) && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && Path.HasExtension(name))
            {
                return name;
            }
        }
        catch (Exception)
        {
            // Geçersiz adres: DownloadUpdate kendi hatasını verir, burada yalnız ad seçilir.
        }
        // Example: version 2.1 gives "CytaNor_Setup_2.1.exe".
        return $"CytaNor_Setup_{_versionInfo.Version}.exe";
    }

    /// <summary>13002342 → "12,4 MB"; bilinmiyorsa "-".</summary>
    private static string FormatSize(long bytes)
    {
        // Zero or negative sizes are treated as unknown.
        if (bytes <= 0)
        {
            return "-";
        }
        // The tr-TR culture makes the decimal separator a comma, as in "12,4".
        var tr = new System.Globalization.CultureInfo("tr-TR");
        if (bytes >= 1024L * 1024)
        {
            return (bytes / (1024.0 * 1024)).ToString("0.0", tr) + " MB";
        }
        // Sizes under 1 MB are shown whole, for example 512000 bytes / 1024 = 500, shown as "500
        // KB".
        return (bytes / 1024.0).ToString("0", tr) + " KB";
    }
}
