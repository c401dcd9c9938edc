/*
 * Main window of the desktop transcription client. It takes one media file from a dialog or a drop
 * and sends several to a batch window. Video is converted to a temporary audio file in the
 * background, and the picked file is hashed with SHA-256. The audio is sent to the web API as one
 * or more uploads, and the part texts are joined with their time labels shifted. The fields
 * _filePath (the audio actually uploaded and played), _sourceMediaPath (what the user picked),
 * _isProcessing and the credit state link these steps, and late background results are checked
 * against the current selection before they touch the UI. Once a result is on screen, the same
 * form offers search, playback from a double-clicked line, speaker renaming, export and saving
 * edits back to a single server record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Threading.Tasks;
using CytaNor.Services.Api;
using CytaNor.Services.Media;
using NAudio.Wave;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CytaNor
{
    public class TranscriptionForm : Form
    {
        /// <summary>
        /// Required for every server call; the constructor rejects null. It is also used from
        /// thread-pool tasks (version check, video conversion), so calls on it are not limited to
        /// the UI thread.
        /// </summary>
        private readonly ApiClient _apiClient;
        private readonly AudioProcessingService _audioProcessingService;
        private readonly AudioPlayerService _audioPlayerService; // AudioPlayerService
        private readonly ExportService _exportService;
        /// <summary>
        /// Path that is uploaded, measured and played. For an audio file it equals the picked file.
        /// For a video it switches to the extracted temporary audio once conversion succeeds, and
        /// background code compares it with a captured video path to tell whether the user has
        /// picked something else since.
        /// </summary>
        private string _filePath;
        /// <summary>
        /// Temporary audio produced from a video. It is deleted when another file is picked and
        /// when the form closes, and TryDeleteFile removes it only if it lies inside the
        /// application's temp directory.
        /// </summary>
        private string _extractedAudioPath;
        /// <summary>
        /// The file the user actually picked. It stays the same through video conversion and is
        /// what the hash, the export title and the partial-transcript save location refer to.
        /// </summary>
        private string _sourceMediaPath;
        /// <summary>
        /// Single gate against overlapping work. StartTranscription sets it before its first await,
        /// and selection, drag and drop, batch, history and keyboard shortcuts all check it.
        /// </summary>
        private bool _isProcessing = false;
        /// <summary>
        /// Last known balance. It comes from the server, from the remaining credit reported by the
        /// final part of a run, or from the local balance minus an estimate when the server reports
        /// none.
        /// </summary>
        private double _availableCredit = 0;
        /// <summary>
        /// Extra text added to in-progress (PrimaryColor) status messages during a run. It is set
        /// once the credit check passes and cleared in StartTranscription's finally block.
        /// </summary>
        private string _processingStatusSuffix;
        // Sunucu bakiye bilgisi alındı mı? (Alınamadıysa yerel toplamı yetersiz sanmayız —
        // gerçek kontrol sunucuda yapılır.)
        private bool _creditKnown = false;
        /// <summary>
        /// One source per run. It is created in StartTranscription and disposed and set back to
        /// null in its finally block, and logout and form closing cancel it so polling and chunking
        /// stop.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private System.Windows.Forms.Timer _creditUpdateTimer;
        /// <summary>
        /// Drives the track bar and time label every half second. It runs only while playback is
        /// active; UpdatePlayerUIState starts and stops it.
        /// </summary>
        private System.Windows.Forms.Timer _playbackSyncTimer;
        /// <summary>
        /// Oturumu kapatma (çıkış) isteği; işaretliyse kapanışta çıkış onayı sorulmaz.
        /// </summary>
        public bool IsLoggedOut { get; private set; } = false;

        // Designer generated code

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label lblTitle;
        private System.Windows.Forms.Button btnSelectFile;
        private System.Windows.Forms.TextBox txtFilePath;
        private System.Windows.Forms.Button btnTranscribe;
        private System.Windows.Forms.TextBox txtTranscription;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.Label lblStats;
        private System.Windows.Forms.Button btnCopy;
        private System.Windows.Forms.Button btnSave;
        private System.Windows.Forms.CheckBox chkSpeakerLabels;
        private System.Windows.Forms.CheckBox chkTimeLabels;
        private System.Windows.Forms.Panel _headerPanel;
        private System.Windows.Forms.Panel _fileCardPanel;
        private System.Windows.Forms.Panel _optionsPanel;
        private System.Windows.Forms.Panel _audioBarPanel;
        // Renkler
        private static readonly Color PrimaryColor = Color.FromArgb(37, 99, 235);
        private static readonly Color PrimaryHover = Color.FromArgb(29, 78, 216);
        private static readonly Color PrimaryLight = Color.FromArgb(239, 246, 255);
        private static readonly Color BorderColor = Color.FromArgb(226, 232, 240);
        private static readonly Color TextDark = Color.FromArgb(30, 41, 59);
        private static readonly Color TextMuted = Color.FromArgb(100, 116, 139);
        private Button btnDropDown;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem menuItemKontrolPaneli;
        private System.Windows.Forms.ToolStripMenuItem menuItemKrediSatinAl;
        private System.Windows.Forms.ToolStripMenuItem menuItemCevirilerim;
        private System.Windows.Forms.ToolStripMenuItem menuItemCikisYap;
        private Button btnPlayPause;
        private Button btnStop;
        private TrackBar trackBarAudio;
        private Label lblPlayerStatus;
        private RadioButton _rbStandardMode;
        private RadioButton _rbAdvancedMode;
        private Label _lblModeDescription;
        private Label _lblSpeakersExpected;
        private ComboBox _cmbSpeakersExpected;
        private Label _lblKeyterms;
        private TextBox _txtKeyterms;
        private Label _lblSourceHash;
        private ToolTip _optionsToolTip;
        /// <summary>
        /// Hash of the picked file, set only after computation finishes. It stays null while
        /// computing or after a failure, so options and exports simply omit it.
        /// </summary>
        private string _sourceSha256;
        /// <summary>
        /// Path the current hash run belongs to. It is set before the run starts so a result that
        /// arrives late can be matched against the selection.
        /// </summary>
        private string _sourceSha256Path;
        /// <summary>
        /// Latest hash task. Its identity lets a finishing task tell whether it is still current,
        /// and EnsureSourceHashAsync awaits it when a run starts before hashing is done.
        /// </summary>
        private Task<string> _sourceHashTask;
        /// <summary>
        /// Duration of the selected audio in seconds. It is 0 when unknown or for a video that has
        /// not been converted yet, and in that case UpdateModeUi shows no credit preview.
        /// </summary>
        private double _selectedDurationSeconds = 0;

        /// <summary>
        /// Construction order matters. InitializeComponent must create the designer controls before
        /// ConfigureModernLayout moves them into panels, and the player service must exist before
        /// ConfigureAudioPlayerUI subscribes to its state event.
        /// </summary>
        public TranscriptionForm(ApiClient apiClient)
        {
            // Fails at construction rather than at the first credit or upload call.
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _audioProcessingService = new AudioProcessingService();
            _audioPlayerService = new AudioPlayerService(); // AudioPlayerService başlat
            _exportService = new ExportService();

            // InitializeComponent metodunu çağır
            InitializeComponent();

            // Form yüklendikten sonra bazı özelleştirmeleri yap
            this.Text = "Ses Döküm Pro v" + VersionInfo.CurrentVersion;
            this.BackColor = Color.FromArgb(248, 250, 252); // Açık gri/beyaz arka plan
            
            // Ek olarak pencere ayarları
            this.KeyPreview = true;
            // KeyPreview lets the form see shortcut keys before the focused text box, so Ctrl+F,
            // Ctrl+S and the rest work anywhere on the form.
            this.KeyDown += TranscriptionForm_KeyDown;
            this.FormClosing += TranscriptionForm_FormClosing;
            this.Shown += TranscriptionForm_Shown;
            
            // Uygulama açıldığında güncelleme kontrolü yap
            this.Load += TranscriptionForm_Load;
            
            // Kredi bilgilerini otomatik olarak güncelle (15 dakikada bir)
            InitCreditUpdateTimer();

            // Modern Ayrıştırılmış UI Bileşenlerini Yapılandır
            ConfigureModernLayout();

            // Modern UI ayarlarını uygula
            ConfigureAudioPlayerUI();

            // Sürükle-bırak (drag & drop) desteğini aç
            ConfigureDragAndDrop();
        }
        
        /// <summary>
        /// Runs when the window first appears. The credit fetch goes through async void
        /// UpdateCreditInfo, so the form is visible before the balance arrives and the header shows
        /// 0.0 until then.
        /// </summary>
        private void TranscriptionForm_Shown(object sender, EventArgs e)
        {
            // Giriş yapıldığında kredi bilgisini hemen güncelle
            UpdateCreditInfo();
            
            // Form1'i gizle (kullanıcı zaten giriş yapmış olduğu için gerekli değil)
            Form formOpen = Application.OpenForms["Form1"];
            // The window named "Form1" is looked up by name among open forms; it is hidden, not
            // closed, and missing is tolerated.
            if (formOpen != null)
            {
                formOpen.Hide();
            }
        }
        
        // Form yüklendiğinde çalışacak ve güncelleme kontrolü yapacak metot
        private void TranscriptionForm_Load(object sender, EventArgs e)
        {
            // Testler (Program.DisableVersionCheck): sürüm kontrolü devre dışı.
            if (Program.DisableVersionCheck)
            {
                return;
            }

            // Asenkron olarak güncelleme kontrolü yap
            Task.Run(async () =>
            {
                // The whole check runs on a thread-pool thread so a slow or unreachable server
                // never delays the form. Every failure, including building the update dialog, is
                // only written to the console.
                try
                {
                    // Biraz gecikme ekleyelim, böylece form tamamen yüklensin
                    await Task.Delay(1000);
                    // A null reply and a version that is not newer both lead to no dialog.
                    VersionInfo versionInfo = await _apiClient.GetVersionInfo();
                    
                    if (versionInfo != null && versionInfo.IsNewer())
                    {
                        // UI thread üzerinde güncelleme penceresini göster
                        this.Invoke(new Action(() =>
                        {
                            try
                            {
                                // Invoke is synchronous, so the background task waits here until
                                // the modal update window is closed.
                                new UpdateForm(_apiClient, versionInfo, this).ShowDialog();
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"Güncelleme formu gösterilemedi: {ex.Message}");
                            }
                        }));
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Sürüm kontrolü hatası: {ex.Message}");
                    // Sessizce devam et, uygulama açılışını engelleme
                }
            });
        }
        
        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread, so UpdateCreditInfo can touch
        /// controls directly. FormClosing stops and disposes it.
        /// </summary>
        private void InitCreditUpdateTimer()
        {
            // Kredi bilgisi güncelleme timer'ını başlat - 15 dk (900000 ms)
            _creditUpdateTimer = new System.Windows.Forms.Timer();
            // 900000 ms is 15 × 60 × 1000.
            _creditUpdateTimer.Interval = 900000;
            _creditUpdateTimer.Tick += (s, e) => UpdateCreditInfo();
            _creditUpdateTimer.Start();
        }

        /// <summary>
        /// Rebuilds the layout in code on top of InitializeComponent. It creates the panels once
        /// (each behind a null check), moves designer controls into them by removing them from the
        /// form's Controls first, and restyles them. It is called from the constructor, and it ends
        /// by building the result tools row, which ConfigureExtraFeatures needs, and by setting the
        /// final size.
        /// </summary>
        private void ConfigureModernLayout()
        {
            // Başlangıç pencere boyutu (Modern Dashboard boyutu)
            this.ClientSize = new Size(760, 680);
            this.MinimumSize = new Size(720, 640);
            this.StartPosition = FormStartPosition.CenterScreen;

            // 1. Header Paneli (Üst Uygulama Çubuğu) Kuruluyor
            if (_headerPanel == null)
            {
                _headerPanel = new Panel
                {
                    Dock = DockStyle.Top,
                    Height = 65,
                    BackColor = PrimaryColor // Uygulama genelinde marka rengi mavi dokunuşu
                };
                // Repaints the whole header with a horizontal gradient on every Paint; the brush
                // is disposed after each paint.
                _headerPanel.Paint += (s, e) =>
                {
                    // Marka şeridi: canlı maviden açık maviye yatay geçiş
                    using (LinearGradientBrush brush = new LinearGradientBrush(
                        _headerPanel.ClientRectangle,
                        PrimaryColor,
                        Color.FromArgb(59, 130, 246),
                        LinearGradientMode.Horizontal))
                    {
                        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                        e.Graphics.FillRectangle(brush, _headerPanel.ClientRectangle);
                    }
                };
                this.Controls.Add(_headerPanel);
            }

            // Başlık etiketini (lblTitle) Header Paneline Taşı ve Estetik Renk Ver
            if (lblTitle.Parent != _headerPanel)
            {
                // A control has one parent, so it is taken out of the form's collection before
                // being added to the panel. The Parent check keeps the move from repeating.
                this.Controls.Remove(lblTitle);
                _headerPanel.Controls.Add(lblTitle);
            }
            lblTitle.Text = "Ses Döküm Pro";
            lblTitle.Font = new Font("Segoe UI", 18, FontStyle.Bold);
            lblTitle.ForeColor = Color.White;
            lblTitle.BackColor = Color.Transparent;
            lblTitle.Location = new Point(20, 14);
            lblTitle.Size = new Size(300, 38);
            lblTitle.Cursor = Cursors.Hand;
            lblTitle.Click += LblTitle_Click;

            // Kredi Menü Butonunu (btnDropDown) Header Paneline Taşı ve Estetik Buton Tasarımı Ver
            if (btnDropDown.Parent != _headerPanel)
            {
                this.Controls.Remove(btnDropDown);
                _headerPanel.Controls.Add(btnDropDown);
            }
            // Shows 0.0 until RefreshCreditInfoAsync or UpdateMenuCredit replaces the text.
            btnDropDown.Text = $"Kalan Kredi: {_availableCredit:F1} ▾";
            btnDropDown.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            btnDropDown.ForeColor = Color.White;
            btnDropDown.BackColor = Color.FromArgb(29, 78, 216); // Koyu mavi buton (header üzerinde)
            btnDropDown.FlatStyle = FlatStyle.Flat;
            btnDropDown.FlatAppearance.BorderSize = 0;
            btnDropDown.Size = new Size(185, 36);
            // Placed 205 px from the header's current right edge, then anchored right so it
            // follows resizes. With a header width of 760 the button starts at x = 555.
            btnDropDown.Location = new Point(_headerPanel.Width - 205, 14);
            btnDropDown.Anchor = AnchorStyles.Top | AnchorStyles.Right; // Sağ kenara yapışsın
            btnDropDown.Cursor = Cursors.Hand;

            // Koyu mavi butona hover efekti
            btnDropDown.MouseEnter += (s, e) => btnDropDown.BackColor = Color.FromArgb(30, 64, 175);
            btnDropDown.MouseLeave += (s, e) => btnDropDown.BackColor = Color.FromArgb(29, 78, 216);

            // 2. Dosya Kartı Paneli (Dosya Seçimi İçin)
            if (_fileCardPanel == null)
            {
                _fileCardPanel = new Panel
                {
                    Location = new Point(20, 80),
                    Size = new Size(720, 46),
                    Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                    BackColor = Color.White,
                    BorderStyle = BorderStyle.FixedSingle
                };
                this.Controls.Add(_fileCardPanel);
            }

            // "Dosya Seç" Butonunu Dosya Kartı Paneline Taşı ve Estetik Hale Getir
            if (btnSelectFile.Parent != _fileCardPanel)
            {
                this.Controls.Remove(btnSelectFile);
                _fileCardPanel.Controls.Add(btnSelectFile);
            }
            btnSelectFile.Text = "📁 Dosya Seç";
            btnSelectFile.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            btnSelectFile.ForeColor = PrimaryColor; // mavi yazı
            btnSelectFile.BackColor = PrimaryLight; // Premium header buton arka planı (Açık Mavi)
            btnSelectFile.FlatStyle = FlatStyle.Flat;
            btnSelectFile.FlatAppearance.BorderColor = Color.FromArgb(191, 219, 254);
            btnSelectFile.Location = new Point(6, 6);
            btnSelectFile.Size = new Size(125, 32);
            btnSelectFile.Cursor = Cursors.Hand;

            // "Dosya Seçin" TextBoxını Dosya Kartı Paneline Taşı
            if (txtFilePath.Parent != _fileCardPanel)
            {
                this.Controls.Remove(txtFilePath);
                _fileCardPanel.Controls.Add(txtFilePath);
            }
            txtFilePath.Location = new Point(138, 11);
            txtFilePath.Size = new Size(570, 24);
            txtFilePath.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Kenarlıklar "Dosya Kartı"nın (fileCardPanel) kendi çiziminden geliyor.
            txtFilePath.BorderStyle = BorderStyle.None;
            txtFilePath.BackColor = Color.White;
            txtFilePath.Font = new Font("Segoe UI", 10.5f, FontStyle.Regular);
            txtFilePath.ForeColor = TextDark;
            // Read-only, so the path changes only through the dialog or a drop, both of which go
            // through HandleSelectedFile's validation.
            txtFilePath.ReadOnly = true;

            // Seçili dosyanın SHA-256 özeti (hesaplanınca görünür; tıklayınca panoya kopyalanır)
            if (_lblSourceHash == null)
            {
                // Hidden until StartSourceHash shows it. The click handler copies only once a hash
                // exists, so clicking during computation or after a failure does nothing.
                _lblSourceHash = new Label
                {
                    Location = new Point(22, 129),
                    Size = new Size(716, 17),
                    Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                    Font = new Font("Consolas", 8.25f),
                    ForeColor = TextMuted,
                    BackColor = Color.Transparent,
                    AutoEllipsis = true,
                    Cursor = Cursors.Hand,
                    Visible = false
                };
                _lblSourceHash.Click += (s, e) => CopySourceHash();
                this.Controls.Add(_lblSourceHash);
            }

            // 3. Seçenekler Paneli (Checkbox arka planı estetik kalması için)
            if (_optionsPanel == null)
            {
                // Dekoratif çerçevesiz şeffaf panel
                _optionsPanel = new Panel
                {
                    Location = new Point(20, 150),
                    Size = new Size(720, 118),
                    Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                    BackColor = Color.Transparent
                };
                this.Controls.Add(_optionsPanel);
            }

            // One tooltip instance serves the option controls, the result tools and the server
            // save button; it is created here before any of them asks for it.
            if (_optionsToolTip == null)
            {
                _optionsToolTip = new ToolTip
                {
                    AutoPopDelay = 15000,
                    InitialDelay = 300
                };
            }

            // Standart / gelişmiş döküm kipi — Checkbox arka planı ile uyumlu saydam renkli
            if (_rbStandardMode == null)
            {
                // All option controls in this block are created together, so code elsewhere can
                // assume that once _rbStandardMode exists, the combo, key-term box and labels
                // exist too.
                _rbStandardMode = new RadioButton
                {
                    Text = "Standart Döküm · dakikada 1 kredi",
                    Location = new Point(4, 2),
                    Size = new Size(300, 24),
                    Font = new Font("Segoe UI", 10, FontStyle.Bold),
                    ForeColor = TextDark,
                    Checked = true,
                    Cursor = Cursors.Hand
                };
                _rbAdvancedMode = new RadioButton
                {
                    Text = "Gelişmiş Döküm · dakikada 2 kredi",
                    Location = new Point(320, 2),
                    Size = new Size(330, 24),
                    Font = new Font("Segoe UI", 10, FontStyle.Bold),
                    ForeColor = TextDark,
                    Cursor = Cursors.Hand
                };
                // Both buttons share one handler. Moving the selection raises CheckedChanged on
                // the button being cleared and on the one being set, and the handler ignores the
                // cleared one.
                _rbStandardMode.CheckedChanged += ModeOption_CheckedChanged;
                _rbAdvancedMode.CheckedChanged += ModeOption_CheckedChanged;

                _lblModeDescription = new Label
                {
                    Location = new Point(4, 27),
                    Size = new Size(712, 32),
                    Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                    Font = new Font("Segoe UI", 8.5f),
                    ForeColor = TextMuted,
                    BackColor = Color.Transparent
                };

                _lblSpeakersExpected = new Label
                {
                    Text = "En fazla kişi:",
                    Location = new Point(180, 64),
                    Size = new Size(86, 20),
                    Font = new Font("Segoe UI", 9f),
                    ForeColor = TextMuted,
                    BackColor = Color.Transparent
                };
                _cmbSpeakersExpected = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Location = new Point(268, 61),
                    Size = new Size(130, 24),
                    Font = new Font("Segoe UI", 9f)
                };
                // Item index equals the speaker count: index 0 is "Otomatik" and index k (1..10)
                // is "k kişi". BuildTranscriptionOptions sends the index as the count, so
                // inserting items before these would shift every value.
                _cmbSpeakersExpected.Items.Add("Otomatik");
                for (int kisi = 1; kisi <= 10; kisi++)
                {
                    _cmbSpeakersExpected.Items.Add($"{kisi} kişi");
                }
                // Index 0 means no expected count is sent.
                _cmbSpeakersExpected.SelectedIndex = 0;
                _optionsToolTip.SetToolTip(_cmbSpeakersExpected,
                    "Kayıtta en fazla kaç kişinin konuştuğunu biliyorsanız seçin; konuşmacıların doğru ayrılmasına yardımcı olur.");

                _lblKeyterms = new Label
                {
                    Text = "Özel terimler:",
                    Location = new Point(4, 94),
                    Size = new Size(96, 20),
                    Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                    ForeColor = TextDark,
                    BackColor = Color.Transparent
                };
                // MaxLength caps the raw text that reaches TranscriptionOptions.ParseKeyterms; the
                // box is shown only in advanced mode.
                _txtKeyterms = new TextBox
                {
                    Location = new Point(102, 91),
                    Size = new Size(614, 24),
                    Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                    Font = new Font("Segoe UI", 9.5f),
                    MaxLength = 3000
                };
                _optionsToolTip.SetToolTip(_txtKeyterms,
                    "Kayıtta geçen kişi/yer adları, dosya numaraları gibi terimleri yazın; döküm bu yazımları kullanır. En fazla 50 terim.");

                _optionsPanel.Controls.AddRange(new Control[]
                {
                    _rbStandardMode, _rbAdvancedMode, _lblModeDescription,
                    _lblSpeakersExpected, _cmbSpeakersExpected,
                    _lblKeyterms, _txtKeyterms
                });
            }

            // "Konuşmacıları Ayır" Checkbox'ını seçenekler paneline taşı ve estetik renk ver
            if (chkSpeakerLabels.Parent != _optionsPanel)
            {
                this.Controls.Remove(chkSpeakerLabels);
                _optionsPanel.Controls.Add(chkSpeakerLabels);
            }
            chkSpeakerLabels.Text = "Konuşmacıları ayır";
            chkSpeakerLabels.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            chkSpeakerLabels.ForeColor = TextDark;
            chkSpeakerLabels.Location = new Point(4, 62);
            chkSpeakerLabels.Size = new Size(170, 24);
            // Overrides the designer's checked default, so speaker separation starts off and the
            // speaker count combo starts hidden.
            chkSpeakerLabels.Checked = false;
            chkSpeakerLabels.Cursor = Cursors.Hand;
            // Removing before adding keeps exactly one subscription even if this code runs again.
            chkSpeakerLabels.CheckedChanged -= this.SpeakerOption_CheckedChanged;
            chkSpeakerLabels.CheckedChanged += this.SpeakerOption_CheckedChanged;

            // "Zaman Etiketleri" Checkbox'ını seçenekler paneline taşı ve estetik renk ver
            if (chkTimeLabels.Parent != _optionsPanel)
            {
                this.Controls.Remove(chkTimeLabels);
                _optionsPanel.Controls.Add(chkTimeLabels);
            }
            chkTimeLabels.Text = "Zaman etiketlerini göster";
            chkTimeLabels.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            chkTimeLabels.ForeColor = TextDark;
            chkTimeLabels.Location = new Point(420, 62);
            chkTimeLabels.Size = new Size(260, 24);
            chkTimeLabels.Checked = false;
            chkTimeLabels.Cursor = Cursors.Hand;
            chkTimeLabels.CheckedChanged -= this.TimeOption_CheckedChanged;
            chkTimeLabels.CheckedChanged += this.TimeOption_CheckedChanged;

            // 4. Transcribe Butonunu Modern Renge Boyayan ve Yeniden Konumlandıran Ayarlar
            btnTranscribe.Text = "⚡ Dökümü Başlat";
            btnTranscribe.Font = new Font("Segoe UI", 12, FontStyle.Bold);
            btnTranscribe.ForeColor = Color.White;
            btnTranscribe.BackColor = PrimaryColor;
            btnTranscribe.FlatStyle = FlatStyle.Flat;
            btnTranscribe.FlatAppearance.BorderSize = 0;
            btnTranscribe.Location = new Point(20, 272);
            btnTranscribe.Size = new Size(720, 44);
            btnTranscribe.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            btnTranscribe.Cursor = Cursors.Hand;

            // Butona hover ve disabled efektlerini bağla
            btnTranscribe.MouseEnter += (s, e) =>
            {
                if (btnTranscribe.Enabled)
                {
                    btnTranscribe.BackColor = PrimaryHover;
                }
            };
            btnTranscribe.MouseLeave += (s, e) =>
            {
                if (btnTranscribe.Enabled)
                {
                    btnTranscribe.BackColor = PrimaryColor;
                }
            };

            // Windows varsayılan disabled grisini (kirli/koyu) ezmek için premium renkler
            btnTranscribe.Paint += (s, e) =>
            {
                // Only the disabled state is painted by hand; the enabled button keeps normal flat
                // painting. The colour depends on _isProcessing, so "busy" looks different from
                // "no file selected".
                if (s is Button btn && !btn.Enabled)
                {
                    // Meşgul iken canlı, pasif iken soluk premium mavi bakalım
                    Color bgColor = _isProcessing ? Color.FromArgb(96, 165, 250) : Color.FromArgb(147, 197, 253);
                    e.Graphics.Clear(bgColor);
                    TextRenderer.DrawText(e.Graphics, btn.Text, btn.Font, btn.ClientRectangle, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            };

            // İlerleme Çubuğu, Hazır Yazısı Konumları
            progressBar.Location = new Point(20, 322);
            progressBar.Size = new Size(720, 4);
            progressBar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Shown only while a run is active (SetUIProcessingState); its marquee style comes
            // from the designer.
            progressBar.Visible = false;

            // Hazır Yazısı (Total: 330 - 352)
            lblStatus.Location = new Point(20, 330);
            lblStatus.Size = new Size(720, 22);
            lblStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblStatus.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            lblStatus.ForeColor = TextMuted;
            lblStatus.Text = "Hazır";

            // Ana Döküm Kutusu (TextBox): 390'dan 592'ye (Toplam 202 Yükseklik), dört kenara bağlı
            txtTranscription.Location = new Point(20, 390);
            txtTranscription.Size = new Size(720, 202);
            txtTranscription.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            txtTranscription.BackColor = Color.White;
            txtTranscription.BorderStyle = BorderStyle.FixedSingle;
            txtTranscription.Font = new Font("Segoe UI", 10.5f, FontStyle.Regular);
            txtTranscription.ForeColor = TextDark;
            txtTranscription.ScrollBars = ScrollBars.Vertical;
            // Every edit recomputes word and character counts. When DisplayResult sets the text,
            // this handler fires first and DisplayResult then overwrites the label with its own
            // line that adds the duration.
            txtTranscription.TextChanged += (s, e) => UpdateTextStatistics();

            // 5. Ses Oynatıcı Kontrolleri ve Alt Butonlar
            if (_audioBarPanel == null)
            {
                // Starts hidden; it is shown for audio files, after a video has been converted,
                // and when a result is displayed.
                _audioBarPanel = new Panel
                {
                    Location = new Point(20, 602),
                    Size = new Size(460, 40),
                    Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                    BackColor = Color.Transparent
                };
                this.Controls.Add(_audioBarPanel);
            }

            if (btnPlayPause.Parent != _audioBarPanel)
            {
                this.Controls.Remove(btnPlayPause);
                _audioBarPanel.Controls.Add(btnPlayPause);
            }
            btnPlayPause.Location = new Point(0, 3);
            btnPlayPause.Size = new Size(38, 34);
            btnPlayPause.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            btnPlayPause.BackColor = PrimaryLight;
            btnPlayPause.ForeColor = PrimaryColor;
            btnPlayPause.FlatStyle = FlatStyle.Flat;
            btnPlayPause.FlatAppearance.BorderColor = Color.FromArgb(191, 219, 254);
            btnPlayPause.Cursor = Cursors.Hand;
            btnPlayPause.MouseEnter += (s, e) => btnPlayPause.BackColor = Color.FromArgb(219, 234, 254);
            btnPlayPause.MouseLeave += (s, e) => btnPlayPause.BackColor = PrimaryLight;

            if (btnStop.Parent != _audioBarPanel)
            {
                this.Controls.Remove(btnStop);
                _audioBarPanel.Controls.Add(btnStop);
            }
            btnStop.Location = new Point(44, 3);
            btnStop.Size = new Size(38, 34);
            btnStop.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            btnStop.BackColor = PrimaryLight;
            btnStop.ForeColor = PrimaryColor;
            btnStop.FlatStyle = FlatStyle.Flat;
            btnStop.FlatAppearance.BorderColor = Color.FromArgb(191, 219, 254);
            btnStop.Cursor = Cursors.Hand;
            btnStop.MouseEnter += (s, e) => btnStop.BackColor = Color.FromArgb(219, 234, 254);
            btnStop.MouseLeave += (s, e) => btnStop.BackColor = PrimaryLight;

            if (trackBarAudio.Parent != _audioBarPanel)
            {
                this.Controls.Remove(trackBarAudio);
                _audioBarPanel.Controls.Add(trackBarAudio);
            }
            trackBarAudio.Location = new Point(88, 2);
            trackBarAudio.Size = new Size(220, 36);
            trackBarAudio.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            trackBarAudio.BackColor = Color.FromArgb(248, 250, 252);
            // The track bar works in percent (0..100), matching ProgressPercentage and
            // SeekToPercentage on the player service.
            trackBarAudio.Minimum = 0;
            trackBarAudio.Maximum = 100;
            trackBarAudio.Value = 0;

            if (lblPlayerStatus.Parent != _audioBarPanel)
            {
                this.Controls.Remove(lblPlayerStatus);
                _audioBarPanel.Controls.Add(lblPlayerStatus);
            }
            lblPlayerStatus.Location = new Point(314, 8);
            lblPlayerStatus.Size = new Size(140, 24);
            lblPlayerStatus.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lblPlayerStatus.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            lblPlayerStatus.ForeColor = PrimaryColor;
            lblPlayerStatus.Text = "00:00 / 00:00";

            // SAĞ ALT: Döküm karakter istatistikleri (Kelime ve Karakter sayısı)
            lblStats.Location = new Point(440, 646);
            lblStats.Size = new Size(300, 20);
            lblStats.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
            lblStats.ForeColor = TextMuted;
            lblStats.TextAlign = ContentAlignment.MiddleRight;
            lblStats.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            lblStats.Text = "İstatistikler";

            // SAĞ ALT: "Kopyala" ve "Kaydet" Buton Konumlandırmaları ve Renk Tasarımı
            btnCopy.Text = "📋 Kopyala";
            btnCopy.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            btnCopy.ForeColor = PrimaryColor;
            btnCopy.BackColor = PrimaryLight;
            btnCopy.FlatStyle = FlatStyle.Flat;
            btnCopy.FlatAppearance.BorderColor = Color.FromArgb(191, 219, 254);
            btnCopy.FlatAppearance.BorderSize = 1;
            btnCopy.Location = new Point(530, 604);
            btnCopy.Size = new Size(100, 36);
            btnCopy.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnCopy.Cursor = Cursors.Hand;
            btnCopy.MouseEnter += (s, e) =>
            {
                if (btnCopy.Enabled) btnCopy.BackColor = Color.FromArgb(219, 234, 254);
            };
            btnCopy.MouseLeave += (s, e) =>
            {
                if (btnCopy.Enabled) btnCopy.BackColor = PrimaryLight;
            };
            btnCopy.Paint += (s, e) =>
            {
                if (s is Button btn && !btn.Enabled)
                {
                    // Pasif iken soluk premium gri arka plan, slate metin rengi
                    e.Graphics.Clear(Color.FromArgb(241, 245, 249));
                    TextRenderer.DrawText(e.Graphics, btn.Text, btn.Font, btn.ClientRectangle, Color.FromArgb(148, 163, 184), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            };
            // Stays disabled until some transcript text exists; UpdateTextStatistics and
            // SetUIProcessingState re-enable it.
            btnCopy.Enabled = false;

            btnSave.Text = "💾 Kaydet";
            btnSave.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            btnSave.ForeColor = Color.White;
            btnSave.BackColor = PrimaryColor;
            btnSave.FlatStyle = FlatStyle.Flat;
            btnSave.FlatAppearance.BorderSize = 0;
            btnSave.Location = new Point(640, 604);
            btnSave.Size = new Size(100, 36);
            btnSave.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnSave.Cursor = Cursors.Hand;
            btnSave.MouseEnter += (s, e) =>
            {
                if (btnSave.Enabled) btnSave.BackColor = PrimaryHover;
            };
            btnSave.MouseLeave += (s, e) =>
            {
                if (btnSave.Enabled) btnSave.BackColor = PrimaryColor;
            };
            btnSave.Paint += (s, e) =>
            {
                if (s is Button btn && !btn.Enabled)
                {
                    e.Graphics.Clear(Color.FromArgb(147, 197, 253));
                    TextRenderer.DrawText(e.Graphics, btn.Text, btn.Font, btn.ClientRectangle, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            };
            btnSave.Enabled = false;

            menuItemCevirilerim.Text = "Dökümlerim";
            // ConfigureResultTools must run before ConfigureExtraFeatures: the extra features
            // return early without the result tools panel and place the server save button
            // relative to the rename button.
            ConfigureResultTools();
            ConfigureExtraFeatures();
            // No file is selected yet, so the player bar stays hidden and EnableTranscribeButton
            // disables the start button because _filePath is empty.
            SetAudioControlsVisible(false);
            EnableTranscribeButton();
            UpdateModeUi();
            // The final size leaves room for the result tools row between the status line and the
            // transcript box, replacing the smaller size set at the start of this method.
            this.ClientSize = new Size(760, 784);
            this.MinimumSize = new Size(720, 760);
            WindowPlacement.Apply(this, this.Size, this.MinimumSize, new Size(1200, 1000));
        }

        /// <summary>
        /// Shows or hides the speaker count combo, which only matters when speaker separation is
        /// on.
        /// </summary>
        private void SpeakerOption_CheckedChanged(object sender, EventArgs e)
        {
            UpdateModeUi();
        }

        private void TimeOption_CheckedChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Skips the event from the button being unchecked so UpdateModeUi runs once per mode
        /// change.
        /// </summary>
        private void ModeOption_CheckedChanged(object sender, EventArgs e)
        {
            if (sender is RadioButton rb && !rb.Checked)
            {
                return;
            }
            UpdateModeUi();
        }

        /// <summary>
        /// Null-safe because it can be read before the option controls exist; false means standard
        /// mode.
        /// </summary>
        private bool IsAdvancedModeSelected => _rbAdvancedMode != null && _rbAdvancedMode.Checked;

        /// <summary>
        /// Döküm moduna göre açıklama, fiyat ipucu ve ilgili seçeneklerin görünürlüğünü günceller.
        /// </summary>
        private void UpdateModeUi()
        {
            // Events raised while the layout is still being built can arrive before the option
            // controls exist.
            if (_lblModeDescription == null)
            {
                return;
            }

            bool advanced = IsAdvancedModeSelected;
            string description = advanced
                ? "Duruşma, ifade, toplantı ve görüşme kayıtları için. Konuşmacıları daha doğru ayırır; " +
                  "resmi kayıtlarda Hâkim, Tanık gibi rolleri tahmin eder."
                : "Günlük kayıtlar için hızlı ve ekonomik döküm. İsterseniz konuşmacıları Şahıs 1, Şahıs 2 " +
                  "diye ayırır; dökümden sonra adlandırabilirsiniz (rol tahmini yapılmaz).";

            // The preview appears only when a duration is known, so an unconverted video shows
            // none. It uses the same options object that a real run would build, without the hash,
            // so the figure follows the selected mode, speaker options and key terms.
            if (_selectedDurationSeconds > 0)
            {
                int previewCredits = BuildTranscriptionOptions(includeHash: false)
                    .EstimateRequiredCredits(_selectedDurationSeconds);
                description += $"  Bu dosya için tahmini kredi: {previewCredits}.";
            }
            _lblModeDescription.Text = description;
            _optionsToolTip?.SetToolTip(chkSpeakerLabels, advanced
                ? "Konuşmacıları ayırır; resmi kayıtlarda Hâkim, Tanık gibi rolleri tahmin eder."
                : "Konuşmacıları Şahıs 1, Şahıs 2 gibi etiketlerle ayırır (rol tahmini yapılmaz).");

            // The speaker count combo follows the checkbox, and the key-term field exists only in
            // advanced mode.
            bool speakersVisible = chkSpeakerLabels.Checked;
            _lblSpeakersExpected.Visible = speakersVisible;
            _cmbSpeakersExpected.Visible = speakersVisible;

            _lblKeyterms.Visible = advanced;
            _txtKeyterms.Visible = advanced;
        }

        /// <summary>
        /// Arayüzdeki seçeneklerden döküm istek ayarlarını oluşturur.
        ///
        /// <paramref name="includeHash"/> işaretliyse, seçili dosya için hesaplanmış SHA-256 özeti
        /// (aynı dosyaya aitse) isteğe eklenir.
        /// </summary>
        private TranscriptionOptions BuildTranscriptionOptions(bool includeHash = true)
        {
            // Reads the controls at call time, so the options reflect what is on screen when a run
            // starts or a preview is drawn.
            bool advanced = IsAdvancedModeSelected;
            var speakerLabels = chkSpeakerLabels.Checked;
            // SpeakersExpected is null when speaker separation is off, the combo is missing or
            // "Otomatik" is selected; otherwise the index is the count, so "3 kişi" sends 3. Key
            // terms are sent only in advanced mode, so text left in the hidden box is ignored in
            // standard mode.
            var options = new TranscriptionOptions
            {
                Mode = advanced ? "advanced" : "standard",
                SpeakerLabels = speakerLabels,
                TimeLabels = chkTimeLabels.Checked,
                SpeakersExpected = (!speakerLabels || _cmbSpeakersExpected == null ||
                                    _cmbSpeakersExpected.SelectedIndex <= 0)
                    ? null
                    : _cmbSpeakersExpected.SelectedIndex, // Otomatik=0; indeks = seçilen kişi sayısı
                Keyterms = (advanced && _txtKeyterms != null)
                    ? TranscriptionOptions.ParseKeyterms(_txtKeyterms.Text)
                    : new List<string>()
            };
            // The hash is attached only when it was computed for the same path as the picked file
            // (case-insensitive), so a hash of a previously selected file is never sent with a new
            // one.
            if (includeHash && !string.IsNullOrEmpty(_sourceSha256) &&
                string.Equals(_sourceSha256Path, _sourceMediaPath, StringComparison.OrdinalIgnoreCase))
            {
                options.SourceSha256 = _sourceSha256;
            }
            return options;
        }

        // Seçenek denetimlerinin işlem sırasında kilitlenmesini sağlar.
        private void SetOptionsEnabled(bool enabled)
        {
            // Disabling the panel disables every child, including the mode buttons and the two
            // checkboxes moved into it, so options cannot change mid-run.
            if (_optionsPanel != null)
            {
                _optionsPanel.Enabled = enabled;
            }
        }

        /// <summary>
        /// Seçilen dosyanın SHA-256 özetini arka planda hesaplar; hesaplanınca etiket görünür
        /// ve tıklayınca panoya kopyalanır.
        /// </summary>
        private void StartSourceHash(string path)
        {
            // The old hash is cleared and the new path recorded before hashing starts, so no stale
            // hash can be attached while the new one is computed.
            _sourceSha256 = null;
            _sourceSha256Path = path;
            if (_lblSourceHash != null)
            {
                _lblSourceHash.Text = "Kaynak dosya SHA-256 hesaplanıyor...";
                _lblSourceHash.Visible = true;
            }

            // The task is stored before the continuation is attached, so the identity check inside
            // the continuation compares against this exact task.
            var hashTask = TranscriptionOptions.ComputeSha256Async(path);
            _sourceHashTask = hashTask;
            // The continuation runs on the thread pool and returns to the UI thread through
            // BeginInvoke; results for a closed form, or one whose handle does not exist yet, are
            // dropped.
            _ = hashTask.ContinueWith(t =>
            {
                if (IsDisposed || !IsHandleCreated)
                {
                    return;
                }
                // Bu arada başka bir dosya seçildiyse sonuç yok sayılır.
                BeginInvoke(new Action(() =>
                {
                    // Both the task identity and the recorded path must still match. Picking
                    // another file replaces both, so an older hash that finishes late cannot
                    // overwrite the newer state.
                    if (!ReferenceEquals(_sourceHashTask, hashTask) ||
                        !string.Equals(_sourceSha256Path, path, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                    // Result is read only after RanToCompletion, so a faulted or cancelled task
                    // never rethrows here; those cases and an empty result show the failure text.
                    if (t.Status == TaskStatus.RanToCompletion && !string.IsNullOrEmpty(t.Result))
                    {
                        _sourceSha256 = t.Result;
                        _lblSourceHash.Text = "SHA-256: " + t.Result + "   (kopyalamak için tıklayın)";
                    }
                    else
                    {
                        _lblSourceHash.Text = "Kaynak dosyanın SHA-256 özeti hesaplanamadı.";
                    }
                }));
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Called when a run starts so that a hash still being computed is waited for and included.
        /// It returns at once when a hash already exists or no file was hashed; if the hash task
        /// fails, the error is logged and the run continues without a hash.
        /// </summary>
        private async Task EnsureSourceHashAsync()
        {
            if (!string.IsNullOrEmpty(_sourceSha256) || _sourceHashTask == null)
            {
                return;
            }

            try
            {
                UpdateStatus("Kaynak dosyanın SHA-256 özeti hesaplanıyor...", PrimaryColor);
                // Awaiting the same task the continuation watches means both paths see one
                // computation; a faulted task throws here and lands in the catch below.
                var hash = await _sourceHashTask;
                if (!string.IsNullOrEmpty(hash) &&
                    string.Equals(_sourceSha256Path, _sourceMediaPath, StringComparison.OrdinalIgnoreCase))
                {
                    _sourceSha256 = hash;
                    _lblSourceHash.Text = "SHA-256: " + hash + "   (kopyalamak için tıklayın)";
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("SHA-256 hesaplanamadı: " + ex.Message);
            }
        }

        /// <summary>
        /// Does nothing until a hash exists, which also covers clicks on the "computing" or
        /// "failed" text.
        /// </summary>
        private void CopySourceHash()
        {
            if (string.IsNullOrEmpty(_sourceSha256))
            {
                return;
            }
            try
            {
                // The clipboard can be held by another process, so failures are caught and only
                // logged.
                Clipboard.SetText(_sourceSha256);
                UpdateStatus("SHA-256 özeti panoya kopyalandı.", Color.Green);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Pano hatası: " + ex.Message);
            }
        }

        /// <summary>
        /// Ekrandaki döküm bu dosyadan aynı oturumda alındıysa SHA-256 özeti (dışa aktarımda
        /// kaynak parmak izi olarak kullanılır). Farklı dosya seçilmişse null.
        /// </summary>
        private string CurrentSourceHashForExport()
        {
            if (string.IsNullOrEmpty(_sourceSha256) ||
                !string.Equals(_sourceSha256Path, _sourceMediaPath, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return _sourceSha256;
        }

        // Oynatıcı kontrollerini görünürlük veya etkinlik durumunu ayarlayan yardımcı metot
        private void SetAudioControlsVisible(bool visible)
        {
            if (_audioBarPanel != null)
            {
                _audioBarPanel.Visible = visible;
            }
        }

        /// <summary>
        /// Refreshes the file line, the stats label, the duration used for credit previews and the
        /// player visibility from _filePath. With no file or a missing file, everything is reset to
        /// the empty state.
        /// </summary>
        private void UpdateSelectedFileSummary()
        {
            if (string.IsNullOrWhiteSpace(_filePath) || !File.Exists(_filePath))
            {
                txtFilePath.Text = string.Empty;
                lblStats.Text = "İstatistikler";
                btnTranscribe.Text = "⚡ Dökümü Başlat";
                _selectedDurationSeconds = 0;
                UpdateModeUi();
                SetAudioControlsVisible(false);
                EnableAudioControls(false);
                return;
            }

            // The file name shown is that of _filePath, so after video conversion it is the
            // temporary audio's name.
            var fileInfo = new FileInfo(_filePath);
            var isVideo = _audioProcessingService.IsVideoFile(_filePath);
            txtFilePath.Text = fileInfo.Name;
            lblStats.Text = isVideo ? "Video -> MP3 -> Döküm" : "Ses dosyası hazır";
            btnTranscribe.Text = "⚡ Dökümü Başlat";
            _selectedDurationSeconds = 0;
            // Duration is read for audio files and, for videos, only after _filePath has moved to
            // the extracted audio. Picking clip.mp4 leaves _filePath equal to _sourceMediaPath and
            // isVideo true, so the duration stays 0. After conversion _filePath is the temp audio,
            // isVideo is false and the duration is read.
            if (!isVideo || !string.Equals(_filePath, _sourceMediaPath, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    _selectedDurationSeconds = _audioProcessingService.GetAudioDuration(_filePath);
                }
                catch
                {
                    // Any failure to read the duration counts as unknown, which hides the credit
                    // preview instead of failing the selection.
                    _selectedDurationSeconds = 0;
                }
            }
            UpdateModeUi();
            // Video seçilmişse oynatıcı, dönüştürülmüş ses yüklenince gösterilir.
            SetAudioControlsVisible(!isVideo);
        }

        /// <summary>
        /// Async void wrapper for handlers and the timer; RefreshCreditInfoAsync catches every
        /// exception, so nothing escapes into the message loop.
        /// </summary>
        private async void UpdateCreditInfo()
        {
            await RefreshCreditInfoAsync();
        }

        /// <summary>
        /// Refreshes the balance and _creditKnown. Only a reliable status updates _availableCredit.
        /// On failure the old figure is kept but _creditKnown becomes false, and StartTranscription
        /// then asks the user instead of comparing against a stale balance. When awaited from the
        /// UI thread the code after the await runs there, so controls are updated directly, but
        /// only while the form and button still exist.
        /// </summary>
        private async Task RefreshCreditInfoAsync()
        {
            try
            {
                var creditInfo = await _apiClient.GetCreditInfo();
                // Reliability is decided by CreditService.IsCreditInfoReliable from the returned
                // status, not by the credit value itself.
                _creditKnown = CreditService.IsCreditInfoReliable(creditInfo.status);
                if (_creditKnown)
                {
                    _availableCredit = creditInfo.credit;

                    // UI thread üzerinde güncelle
                    if (btnDropDown.Created && !IsDisposed)
                    {
                        // Also refreshes the e-mail entry at the top of the drop-down menu.
                        UpdateMenuCredit();
                    }
                }
                else
                {
                    Console.WriteLine($"Kredi bilgisi alınamadı: {creditInfo.status}");
                    if (btnDropDown.Created && !IsDisposed)
                    {
                        btnDropDown.Text = "Kredi bilgisi alınamadı ▾";
                    }
                }
            }
            catch (Exception ex)
            {
                _creditKnown = false;
                Console.WriteLine($"Kredi bilgisi alınamadı: {ex.Message}");
                if (btnDropDown.Created && !IsDisposed)
                {
                    btnDropDown.Text = "Kredi bilgisi alınamadı ▾";
                }
            }
        }

        /// <summary>
        /// Updates the header balance and uses the first context-menu entry as a disabled e-mail
        /// line. An existing first entry is overwritten when it looks like an earlier credit line,
        /// contains "@" or equals the fallback text; otherwise an e-mail entry and a separator are
        /// inserted at the top. On the first call the top entry is a navigation item, so the insert
        /// happens; later calls find the e-mail and overwrite it.
        /// </summary>
        private void UpdateMenuCredit()
        {
            try
            {
                // Kredi menüsü butonunu güncelle (Header üzerindeki modern kredi badge'i)
                if (btnDropDown.Created && !this.IsDisposed)
                {
                    btnDropDown.Text = $"Kalan Kredi: {_availableCredit:F1} ▾";
                }
                
                // E-posta adresini context menüde göster
                const string noEmailText = "E-posta bilgisi alınamadı";
                // A null address from the client falls back to the fixed text, which the check
                // below recognises as an e-mail slot on later calls.
                string email = _apiClient.GetUserEmail() ?? noEmailText;
                
                // İlk menü öğesini email olarak göster
                if (contextMenuStrip1.Items.Count > 0 &&
                    (contextMenuStrip1.Items[0].Text.StartsWith("Kalan Kredi:") ||
                     contextMenuStrip1.Items[0].Text.Contains("@") ||
                     contextMenuStrip1.Items[0].Text == noEmailText))
                {
                    // Eğer ilk öğe zaten email ise güncelle
                    contextMenuStrip1.Items[0].Text = email;
                }
                else
                {
                    // İlk öğe email değilse, email öğesi ekle
                    var emailItem = new ToolStripMenuItem(email) { Enabled = false };
                    // The separator goes right after the new entry so the navigation items stay
                    // below a divider.
                    contextMenuStrip1.Items.Insert(0, emailItem);
                    contextMenuStrip1.Items.Insert(1, new ToolStripSeparator());
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Menü bilgisi güncellenirken hata: {ex.Message}");
            }
        }


        /// <summary>
        /// Opens the file dialog with filters built from the service's extension lists: each
        /// extension ".x" becomes "*.x" and the parts are joined with ";".
        /// </summary>
        private void SelectFile()
        {
            using (var openFileDialog = new OpenFileDialog())
            {
                // Desteklenen ses formatları
                string audioFilter = string.Join(";", AudioProcessingService.SUPPORTED_AUDIO_EXTENSIONS.Select(ext => $"*{ext}"));
                // Desteklenen video formatları
                string videoFilter = string.Join(";", AudioProcessingService.SUPPORTED_VIDEO_EXTENSIONS.Select(ext => $"*{ext}"));

                // Tüm medya formatları (ses + video)
                string allMediaFilter = audioFilter + ";" + videoFilter;

                // Filter strings alternate display text and pattern, separated by "|", giving four
                // entries: all media, audio, video and any file.
                openFileDialog.Filter = $"Tüm Medya Dosyaları (Ses ve Video)|{allMediaFilter}|Ses Dosyaları|{audioFilter}|Video Dosyaları|{videoFilter}|Tüm Dosyalar (*.*)|*.*";
                // FilterIndex is 1-based, so the combined media filter is preselected.
                openFileDialog.FilterIndex = 1;
                openFileDialog.Title = "Medya Dosyası Seçin (toplu döküm için birden fazla seçebilirsiniz)";
                openFileDialog.Multiselect = true;

                if (openFileDialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Several files go to the batch window. A single file goes through
                    // HandleSelectedFile, which also validates files picked under the "all files"
                    // filter.
                    if (openFileDialog.FileNames.Length > 1)
                    {
                        OpenBatchTranscription(openFileDialog.FileNames);
                        return;
                    }
                    HandleSelectedFile(openFileDialog.FileName);
                }
            }
        }

        /// <summary>
        /// Refuses while a single-file run is active. The batch window receives the current options
        /// without a hash, because the hash belongs to one selected file.
        /// </summary>
        private void OpenBatchTranscription(IEnumerable<string> files)
        {
            if (_isProcessing)
            {
                return;
            }
            // Modal, so this form waits until the batch window is closed and then disposes it.
            using (var batchForm = new BatchTranscriptionForm(_apiClient, files, BuildTranscriptionOptions(includeHash: false)))
            {
                batchForm.ShowDialog(this);
            }
            // Batch runs spend credit, so the balance is refreshed after the window closes.
            UpdateCreditInfo();
        }

        /// <summary>
        /// Central entry for a single chosen or dropped file. It validates the extension, stops
        /// playback, deletes the previous temporary audio, records the new paths and starts
        /// hashing. It then either converts a video in the background or loads an audio file
        /// straight into the player.
        /// </summary>
        private void HandleSelectedFile(string selectedFile)
        {
            if (string.IsNullOrWhiteSpace(selectedFile) || !File.Exists(selectedFile))
            {
                return;
            }

            // Extensions are lowercased before validation so ".MP3" and ".mp3" are treated alike.
            string extension = Path.GetExtension(selectedFile).ToLower();
            if (!_audioProcessingService.ValidateFileExtension(extension))
            {
                MessageBox.Show(
                    "Seçilen dosya formatı desteklenmiyor.\n\n" +
                    $"Desteklenen ses formatları: {string.Join(", ", AudioProcessingService.SUPPORTED_AUDIO_EXTENSIONS)}\n" +
                    $"Desteklenen video formatları: {string.Join(", ", AudioProcessingService.SUPPORTED_VIDEO_EXTENSIONS)}",
                    "Desteklenmeyen Format",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // The player is cleaned up before the old temp audio is deleted so it is not holding
            // that file open during the delete.
            _audioPlayerService.Cleanup();
            DeleteExtractedAudioFile();
            _filePath = selectedFile;
            _sourceMediaPath = selectedFile;
            StartSourceHash(selectedFile);
            UpdateSelectedFileSummary();

            // The type checks use the extension alone, not the file contents.
            bool isVideo = _audioProcessingService.IsVideoFile(extension);
            bool isAudio = _audioProcessingService.IsAudioFile(extension);

            if (isVideo)
            {
                // Video dosyası ise önce sesini çıkaracak ve oynatıcı oynatacak yapı
                MessageBox.Show("Video dosyası seçtiniz. Döküm için dosya otomatik olarak ses dosyasına dönüştürülecektir.", "Video Dosyası Dönüştürme", MessageBoxButtons.OK, MessageBoxIcon.Information);

                UpdateStatus("Video dosyası dönüştürülüyor, lütfen bekleyin...", PrimaryColor);
                // The start button stays disabled until conversion finishes, because _filePath
                // still points to the video at this point.
                btnTranscribe.Enabled = false;

                // The video path is captured so each UI callback can tell whether the user picked
                // another file while conversion was running.
                var videoPath = _filePath;
                // The output goes to a temp path from the service, which is what TryDeleteFile
                // later accepts for deletion.
                string audioPath = AudioProcessingService.CreateExtractedAudioTempPath(videoPath);
                // Extraction runs on the thread pool; every touch of the controls goes back
                // through Invoke.
                Task.Run(async () =>
                {
                    try
                    {
                        // Repeats the disabled state and status on the UI thread in case they
                        // changed between scheduling and start.
                        this.Invoke(() =>
                        {
                            btnTranscribe.Enabled = false;
                            UpdateStatus("Video dosyasından ses çıkarılıyor...", PrimaryColor);
                        });

                        // Created on a thread-pool thread with no synchronization context, so
                        // reports arrive on pool threads; UpdateStatus marshals itself with
                        // InvokeRequired.
                        var progress = new Progress<string>(status =>
                        {
                            UpdateStatus(status, PrimaryColor);
                        });

                        string extractedAudioPath = await _audioProcessingService.ExtractAudioFromVideoAsync(videoPath, audioPath, progress);

                        // A null or empty path means extraction failed without throwing; the else
                        // branch handles that case.
                        if (!string.IsNullOrEmpty(extractedAudioPath))
                        {
                            // Dönüştürülmüş ses videoyla aynı klasöre de kaydedilir; döküm geçici dosyadan yapılır.
                            string savedCopy = AudioProcessingService.SaveExtractedAudioNextToSource(videoPath, extractedAudioPath);
                            this.Invoke(() =>
                            {
                                // Seçim başka dosyaya geçtiyse geç gelen dönüşüm sonucu seçilmiş olanı
                                // ezmesin; geçici çıktı silinir.
                                if (!string.Equals(_filePath, videoPath, StringComparison.OrdinalIgnoreCase))
                                {
                                    TryDeleteFile(extractedAudioPath);
                                    return;
                                }
                                // Only now does _filePath switch to the extracted audio, so
                                // uploads, duration and playback use it while exports keep the
                                // video's name through _sourceMediaPath.
                                _extractedAudioPath = extractedAudioPath;
                                _filePath = extractedAudioPath;
                                UpdateSelectedFileSummary();

                                // If the player cannot load the audio, the player controls stay
                                // off, but the start button is still enabled below.
                                if (_audioPlayerService.LoadFile(extractedAudioPath))
                                {
                                    EnableAudioControls(true);
                                    lblPlayerStatus.Text = _audioPlayerService.FormattedStatus;
                                    UpdateStatus(
                                        savedCopy != null
                                            ? "Video dosyası ses dosyasına dönüştürüldü ve kaydedildi: " + Path.GetFileName(savedCopy)
                                            : "Video dosyası başarıyla ses dosyasına dönüştürüldü (ses dosyası video klasörüne kaydedilemedi).",
                                        Color.Green);
                                }

                                EnableTranscribeButton();
                            });
                        }
                        else
                        {
                            // Removes whatever partial output the failed extraction left;
                            // TryDeleteFile ignores paths outside the app temp directory.
                            TryDeleteFile(audioPath);
                            this.Invoke(() =>
                            {
                                // A newer selection means the failure no longer concerns what is
                                // on screen, so no dialog is shown.
                                if (!string.Equals(_filePath, videoPath, StringComparison.OrdinalIgnoreCase))
                                {
                                    return;
                                }
                                MessageBox.Show(
                                    "Bu video dosyasından ses çıkarılamadı. Windows Media Foundation bu formatı/codec'i desteklemiyor olabilir.\n\n" +
                                    "Öneri: Dosyayı MP4 veya bir ses formatına (MP3/WAV) dönüştürüp tekrar deneyin.",
                                    "Ses Çıkarma Başarısız",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                                UpdateStatus("Ses çıkarma işlemi başarısız oldu.", Color.Red);
                                // Returns the controls to the idle state; it enables the start
                                // button if a path is still set.
                                SetUIProcessingState(false, false);
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from extraction or from saving the copy end here; the message
                        // is shown only if this video is still the selection.
                        this.Invoke(() =>
                        {
                            if (!string.Equals(_filePath, videoPath, StringComparison.OrdinalIgnoreCase))
                            {
                                return;
                            }
                            MessageBox.Show($"Ses çıkarma hatası: {ex.Message}", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            UpdateStatus($"Ses çıkarma hatası: {ex.Message}", Color.Red);
                            EnableTranscribeButton();
                        });
                    }
                });
            }
            else if (isAudio)
            {
                // Ses dosyası ise direkt hazır hale getir ve oynatıcıyı etkinleştir
                EnableTranscribeButton();
                // Loading into the player may throw for unreadable audio; the file stays selected
                // for transcription even then.
                try
                {
                    if (_audioPlayerService.LoadFile(_filePath))
                    {
                        EnableAudioControls(true);
                        lblPlayerStatus.Text = _audioPlayerService.FormattedStatus;
                    }
                }
                catch
                {
                    EnableAudioControls(false);
                    lblPlayerStatus.Text = "00:00 / 00:00";
                }
            }
        }

        private void EnableTranscribeButton()
        {
            // Seçili dosya varsa ve işlem yoksa butonu aktif et
            btnTranscribe.Enabled = !string.IsNullOrEmpty(_filePath) && !_isProcessing;
        }

        /// <summary>
        /// Safe to call from any thread. While a run is active its suffix is appended to
        /// PrimaryColor messages only, and not twice. With a suffix of "  (Standart Döküm, tahmini
        /// kredi: 3)", "Döküm başlıyor..." becomes "Döküm başlıyor...  (Standart Döküm, tahmini
        /// kredi: 3)"; green or red messages are left unchanged.
        /// </summary>
        private void UpdateStatus(string message, Color color)
        {
            // İşlem sürerken tüm işlem ifadelerine ek bilgiyi ekle
            string suffix = _processingStatusSuffix;
            // The suffix is read once before any marshaling, so a suffix cleared in the meantime
            // is not picked up halfway.
            if (!string.IsNullOrEmpty(suffix) && color == PrimaryColor &&
                !string.IsNullOrEmpty(message) && !message.EndsWith(suffix))
            {
                message += suffix;
            }
            // Invoke blocks the calling thread until the label has changed, so background status
            // updates are applied in order.
            if (lblStatus.InvokeRequired)
            {
                lblStatus.Invoke(new Action(() => 
                {
                    lblStatus.Text = message;
                    lblStatus.ForeColor = color;
                }));
            }
            else
            {
                lblStatus.Text = message;
                lblStatus.ForeColor = color;
            }
        }

        /// <summary>
        /// Single place that locks or unlocks the UI for a run. Called from a background thread, it
        /// re-enters on the UI thread and returns only after the update.
        /// </summary>
        private void SetUIProcessingState(bool processing, bool success = false)
        {
            // Eğer Invoke gerekiyorsa UI thread'inde çalışacak delege ile çağır
            if (this.InvokeRequired)
            {
                // Invoke is synchronous, so the caller continues only after the controls have
                // changed.
                this.Invoke(new Action(() => SetUIProcessingState(processing, success)));
                return;
            }
            
            // Set first, because EnableTranscribeButton, the disabled-button painting and
            // UpdateResultToolsState all read it.
            _isProcessing = processing;

            // İşlem sırasında dosya seçimi, seçenekler ve kayıt işlemlerini kilitle.
            btnSelectFile.Enabled = !processing;
            SetOptionsEnabled(!processing);
            // Copy and save come back only when idle and some text exists.
            btnCopy.Enabled = !processing && !string.IsNullOrWhiteSpace(txtTranscription.Text);
            btnSave.Enabled = !processing && !string.IsNullOrWhiteSpace(txtTranscription.Text);
            progressBar.Visible = processing;

            if (processing)
            {
                // İşlem başladığında butonu meşgul hale getir
                btnTranscribe.Text = "⏳ Döküm sürüyor...";
                btnTranscribe.BackColor = PrimaryColor; // Canlı ve estetik mavi (onPaint içinde parlatılacak)
                btnTranscribe.ForeColor = Color.White;
                btnTranscribe.Enabled = false;
                
                // Kullanıcıya premium durum bilgisi göster
                UpdateStatus("Ses dökümü hazırlanıyor. Lütfen bekleyin...", PrimaryColor);
            }
            else
            {
                // İşlem tamamlandığında butonu eski (mavi) tasarımına döndür
                btnTranscribe.Text = "⚡ Dökümü Başlat";
                btnTranscribe.BackColor = PrimaryColor; // Estetik mavi
                btnTranscribe.ForeColor = Color.White;
                EnableTranscribeButton();
            }
            // Search, rename and server save depend on _isProcessing, so they are re-evaluated
            // whenever the processing state changes.
            UpdateResultToolsState();
        }

        /// <summary>
        /// Async void entry from the button and Ctrl+Enter. Every exception is caught below so none
        /// reaches the message loop, and the finally block always unlocks the UI and refreshes the
        /// credit.
        /// </summary>
        private async void StartTranscription()
        {
            if (string.IsNullOrEmpty(_filePath))
            {
                UpdateStatus("Lütfen önce bir ses veya video dosyası seçin.", Color.Red);
                return;
            }

            if (_isProcessing)
            {
                MessageBox.Show("Zaten devam eden bir işlem var.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Set before the first await so a second click or shortcut during the credit refresh
            // is already rejected.
            _isProcessing = true;
            // Clears the previous record ids, segment times and history context, so saving or
            // renaming cannot target the previous result while this run is active.
            ResetResultTools();
            SetUIProcessingState(true, false);
            // A new source per run; logout and FormClosing cancel whichever one is current.
            _cancellationTokenSource = new CancellationTokenSource();
            bool completed = false;

            try
            {
                // Bakiye sunucudan yeniden alınır; eski kredi ile düşük bakiye uyarısı gösterilmez.
                UpdateStatus("Kredi bilgisi kontrol ediliyor...", PrimaryColor);
                await RefreshCreditInfoAsync();
                // Stops before any upload if the form was closed or the user logged out while the
                // balance was being fetched.
                _cancellationTokenSource.Token.ThrowIfCancellationRequested();

                // Must come before BuildTranscriptionOptions so a hash still being computed makes
                // it into the request.
                await EnsureSourceHashAsync();

                var options = BuildTranscriptionOptions();
                var modeOzet = options.IsAdvanced ? "Gelişmiş Döküm" : "Standart Döküm";

                var progressCallback = new Progress<string>(status =>
                {
                    UpdateStatus(status, PrimaryColor);
                });

                // Measured on _filePath, which for a video is the extracted audio.
                double durationSeconds = _audioProcessingService.GetAudioDuration(_filePath);
                int requiredCredits = options.EstimateRequiredCredits(durationSeconds);

                // Three outcomes: with an unknown balance the user is asked whether to go on; with
                // a known balance below the estimate the run stops, optionally opening the
                // purchase page; otherwise it continues. The local comparison is only a guard,
                // since the server checks the balance again.
                if (!_creditKnown)
                {
                    // Kredi bilgisi alınamadı; yerel değerle karar verilmez, kullanıcıya sorulur.
                    var continueWithoutCreditInfo = MessageBox.Show(
                        "Kredi bakiyeniz şu anda doğrulanamadı.\n\n" +
                        $"Bu kayıt için tahmini gereken kredi: {requiredCredits} ({modeOzet})\n\n" +
                        "Sunucu işlem sırasında bakiyenizi ayrıca kontrol eder. Devam edilsin mi?",
                        "Kredi Doğrulanamadı",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question);
                    if (continueWithoutCreditInfo != DialogResult.Yes)
                    {
                        UpdateStatus("İşlem kullanıcı tarafından durduruldu (kredi doğrulanamadı).", Color.Orange);
                        return;
                    }
                }
                else if (_availableCredit < requiredCredits)
                {
                    // The message shows duration, estimate, per-minute multiplier and current
                    // balance so the user can see the gap before buying.
                    var dialogResult = MessageBox.Show(
                       $"Ses dosyanız için yeterli krediniz bulunmuyor.\n\n" +
                       $"Dosya Süresi: {TimeUtil.Format(TimeSpan.FromSeconds(durationSeconds))}\n" +
                       $"Gereken Kredi: {requiredCredits} ({modeOzet}: her başlayan dakika {options.CreditMultiplier} kredi)\n" +
                       $"Mevcut Kredi: {_availableCredit:F1}\n\n" +
                       "Kredi satın almak ister misiniz?",
                       "Yetersiz Kredi",
                       MessageBoxButtons.YesNo,
                       MessageBoxIcon.Warning);

                    if (dialogResult == DialogResult.Yes)
                    {
                        OpenUrlWithAutoLogin("pricing.php", Config.PurchaseUrl);
                    }

                    UpdateStatus("İşlem yetersiz kredi nedeniyle iptal edildi", Color.Red);
                    // Returning inside the try still runs the finally block, which unlocks the UI
                    // and refreshes the balance.
                    return;
                }

                // From here until the finally block, every in-progress status shows the mode and
                // the estimated credit.
                _processingStatusSuffix = $"  ({modeOzet}, tahmini kredi: {requiredCredits})";
                UpdateStatus("Döküm başlıyor...", PrimaryColor);

                await RunWebTranscriptionFlow(progressCallback, options);
                // Set only after the whole flow returns, so cancellation and errors pass false to
                // SetUIProcessingState.
                completed = true;
            }
            catch (OperationCanceledException)
            {
                UpdateStatus("Döküm durduruldu.", Color.Orange);
            }
            catch (PartialMediaTranscriptionException ex)
            {
                // Some parts finished and were saved and shown before a later part failed; the
                // message carries the saved file path.
                UpdateStatus($"Kısmi döküm: {ex.Message}", Color.Red);
                MessageBox.Show(ex.Message, "Kısmi Döküm", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                DisplayError($"Döküm hatası: {ex.Message}");
            }
            finally
            {
                // Disposing and clearing the source here means later cancels from logout or
                // closing find null and do nothing.
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
                _processingStatusSuffix = null;
                // Runs on success, cancel and error alike, so the form never stays locked after a
                // run.
                SetUIProcessingState(false, completed);
                UpdateCreditInfo();
            }
        }

        /// <summary>
        /// Decides what to upload, then runs each part through upload, start and poll, joining the
        /// texts. A recording longer than ChunkThresholdSeconds is split into ChunkSeconds pieces;
        /// for example, 2,500 s with a ChunkSeconds of 1,200 gives ceil(2.08) = 3 parts starting at
        /// 0, 1,200 and 2,400 s. A shorter file above the size limit is re-encoded as one part, and
        /// anything else is uploaded as is.
        /// </summary>
        private async Task RunWebTranscriptionFlow(IProgress<string> progressCallback, TranscriptionOptions options)
        {
            var useSpeakerLabels = options.SpeakerLabels;
            var useTimeLabels = options.TimeLabels;
            List<string> uploadFiles = null;
            // True only for files generated here, so the user's own file is never passed to chunk
            // cleanup.
            bool shouldCleanupChunks = false;
            // Bölümlerin kayıttaki başlangıç zamanını hesaplamak için kullanılan bölüm süresi.
            int chunkSeconds = options.ChunkSeconds;
            int completedPartCount = 0;
            var combinedTranscript = new System.Text.StringBuilder();
            double combinedDurationSeconds = 0;

            try
            {
                double sourceDurationSeconds = _audioProcessingService.GetAudioDuration(_filePath);
                // The size limit for a short file is 90 × 1024 × 1024 = 94,371,840 bytes; above it
                // the audio is re-encoded as a single part before upload.
                if (sourceDurationSeconds > options.ChunkThresholdSeconds)
                {
                    // Only for the status text; the real part count is whatever
                    // CreateLongAudioChunksAsync returns.
                    int estimatedParts = (int)Math.Ceiling(sourceDurationSeconds / options.ChunkSeconds);
                    UpdateStatus($"Uzun kayıt {estimatedParts} güvenli bölüme ayrılıyor...", PrimaryColor);
                    // Chunking honours the run's token, so cancelling during splitting raises
                    // OperationCanceledException out of this method.
                    uploadFiles = await _audioProcessingService.CreateLongAudioChunksAsync(
                        _filePath,
                        sourceDurationSeconds,
                        progressCallback,
                        _cancellationTokenSource.Token,
                        options.ChunkSeconds);
                    shouldCleanupChunks = true;
                }
                else
                {
                    // Kısa ama büyük dosya yüklenmeden önce tek parça olarak sıkıştırılır.
                    if (new FileInfo(_filePath).Length > AudioProcessingService.MAX_DIRECT_UPLOAD_BYTES)
                    {
                        UpdateStatus("Büyük dosya yükleme için sıkıştırılıyor...", PrimaryColor);
                        try
                        {
                            // One part must hold the whole file, so the part length is the
                            // rounded-up duration plus one second: 301.4 s gives 302 + 1 = 303 s.
                            // Offsets for this single part are always 0.
                            int singlePartSeconds = (int)Math.Ceiling(sourceDurationSeconds) + 1;
                            uploadFiles = await _audioProcessingService.CreateLongAudioChunksAsync(
                                _filePath,
                                sourceDurationSeconds,
                                progressCallback,
                                _cancellationTokenSource.Token,
                                singlePartSeconds);
                            chunkSeconds = singlePartSeconds;
                            shouldCleanupChunks = true;
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation is passed on rather than treated as a compression
                            // failure that would fall back to the original file.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Sıkıştırma başarısız olursa özgün dosya yüklenir.
                            Console.WriteLine($"Sıkıştırma başarısız, özgün dosya yüklenecek: {ex.Message}");
                            // If compression fails, the original large file is uploaded instead
                            // and nothing is marked for cleanup.
                            uploadFiles = new List<string> { _filePath };
                        }
                    }
                    else
                    {
                        uploadFiles = new List<string> { _filePath };
                    }
                }

                // Stays null unless a part reports a remaining balance; the last part that reports
                // one wins.
                double? lastRemainingCredits = null;
                for (int i = 0; i < uploadFiles.Count; i++)
                {
                    // Checked before each part so a cancel between parts starts no further upload.
                    _cancellationTokenSource.Token.ThrowIfCancellationRequested();

                    string uploadPath = uploadFiles[i];
                    string partPrefix = uploadFiles.Count > 1 ? $"Bölüm {i + 1}/{uploadFiles.Count}: " : string.Empty;
                    UpdateStatus(partPrefix + "Dosya güvenli yükleme için hazırlanıyor...", PrimaryColor);
                    progressCallback?.Report(partPrefix + "yükleniyor...");

                    // Each part is measured on its own; a part of zero or unknown length aborts
                    // the loop, and after earlier parts have finished that becomes a partial
                    // result.
                    double partDurationSeconds = _audioProcessingService.GetAudioDuration(uploadPath);
                    if (partDurationSeconds <= 0)
                    {
                        throw new Exception($"{partPrefix}Ses süresi hesaplanamadı.");
                    }

                    // Upload, start and poll must run in this order: the upload result feeds the
                    // start call, whose two ids feed the poll. Only the poll takes the
                    // cancellation token.
                    var upload = await _apiClient.UploadAudioFileViaWebFlow(
                        uploadPath, useSpeakerLabels, useTimeLabels, partDurationSeconds,
                        progressCallback, options);
                    var (transcriptId, transcriptionId) = await _apiClient.StartTranscriptionViaWebFlow(
                        upload, Path.GetFileName(uploadPath), useSpeakerLabels, useTimeLabels,
                        progressCallback, options);
                    var (transcript, billedSeconds, partRemainingCredits) =
                        await _apiClient.PollForTranscriptionResultViaWebFlow(
                            transcriptId, transcriptionId, progressCallback, _cancellationTokenSource.Token);

                    // Records the server id and the segment start times shifted by this part's
                    // offset. Part index 2 with 1,200-second parts starts at 2,400 s.
                    RecordResultPart(transcriptionId, i * (double)chunkSeconds);

                    // A line break goes between parts only, so the joined text has no leading or
                    // trailing extra line.
                    if (combinedTranscript.Length > 0)
                    {
                        // Bölümleri satır sonuyla ayır.
                        combinedTranscript.AppendLine();
                    }

                    string partText = (transcript ?? string.Empty).Trim();
                    // Only the first part keeps the leading role note.
                    if (i > 0)
                    {
                        partText = StripRoleNote(partText);
                    }
                    // Parts are timed from zero each, so with time labels on their timestamps are
                    // moved to the part's place in the whole recording.
                    if (useTimeLabels && i > 0)
                    {
                        // Her bölümün zamanı kendi içinde [00:00]'dan başlar; bölümün kayıttaki
                        // başlangıcına kaydırılır.
                        partText = ExportService.OffsetTimestamps(partText, i * (double)chunkSeconds);
                    }
                    combinedTranscript.Append(partText);
                    // The displayed duration is the sum of billed seconds the server reported, not
                    // the locally measured length.
                    combinedDurationSeconds += billedSeconds;
                    // Son bölümün bildirdiği kalan kredi güncel bakiyedir.
                    lastRemainingCredits = partRemainingCredits;

                    completedPartCount++;
                }

                // Shown before the balance update so the text appears even if the status line
                // changes afterwards.
                DisplayResult(combinedTranscript.ToString(), combinedDurationSeconds);
                // Minutes rounded to two places: 754 billed seconds give 12.57.
                double totalDuration = Math.Round(combinedDurationSeconds / 60.0, 2);
                // Sunucu kalan krediyi bildirmediyse tahmini düşüm uygulanır; sonraki yenileme bakiyeyi tazeler.
                if (lastRemainingCredits.HasValue)
                {
                    _availableCredit = lastRemainingCredits.Value;
                }
                else
                {
                    // Without a reported balance the local figure is reduced by the estimate for
                    // the whole source and kept at or above zero; the next refresh replaces it.
                    _availableCredit = Math.Max(
                        0,
                        _availableCredit - options.EstimateRequiredCredits(sourceDurationSeconds));
                }
                if (btnDropDown.Created && !IsDisposed)
                {
                    btnDropDown.Text = $"Kalan Kredi: {_availableCredit:F1} ▾";
                }
                UpdateStatus($"Ses dökümü tamamlandı. Dosya süresi: {totalDuration:F2} dk, Kalan kredi: {_availableCredit:F1}", Color.Green);
            }
            catch (Exception ex)
            {
                // Only a multi-part run with at least one finished part becomes a partial result;
                // a single-part failure or a failure on the first part is passed on unchanged.
                if (uploadFiles != null && uploadFiles.Count > 1 && completedPartCount > 0)
                {
                    // Saved next to the picked file when known (the video rather than the temp
                    // audio), otherwise next to _filePath.
                    string partialPath = _exportService.SavePartialLongAudioTranscript(
                        _sourceMediaPath ?? _filePath,
                        combinedTranscript.ToString());
                    if (combinedTranscript.Length > 0)
                    {
                        DisplayResult(combinedTranscript.ToString(), combinedDurationSeconds);
                    }
                    // Wraps the original exception so StartTranscription can tell a partial result
                    // from a complete failure.
                    throw new PartialMediaTranscriptionException(
                        $"{completedPartCount}/{uploadFiles.Count} bölüm tamamlandı; sonraki bölüm başarısız oldu. " +
                        $"Kısmi döküm kaydedildi: {partialPath}. {ex.Message}",
                        combinedTranscript.ToString(), completedPartCount, uploadFiles.Count, ex);
                }
                throw;
            }
            finally
            {
                // Runs on success, failure and cancel; generated chunks are removed while the
                // original file is left alone.
                if (shouldCleanupChunks)
                {
                    AudioProcessingService.CleanupLongAudioChunks(uploadFiles);
                }
            }
        }

        /// <summary>
        /// 2. bölüm ve sonrasında baştaki rol notunu atar; sunucu her bölüme aynı notu
        /// koyduğundan metinde tek not kalır.
        /// </summary>
        private static string StripRoleNote(string text)
        {
            // Removes a leading note only when the text starts with exactly that prefix, cutting
            // everything up to the first closing bracket. "[Not: Konuşmacı rolleri …] Hâkim: Evet"
            // becomes "Hâkim: Evet"; without a closing bracket the text is returned unchanged.
            if (string.IsNullOrEmpty(text) || !text.StartsWith("[Not: Konuşmacı rolleri", StringComparison.Ordinal))
            {
                return text;
            }

            int endBracket = text.IndexOf(']');
            if (endBracket < 0)
            {
                return text;
            }

            // TrimStart drops the line break and spaces that followed the note so the part begins
            // with its first speaker line.
            return text.Substring(endBracket + 1).TrimStart();
        }

        /// <summary>
        /// Shows a fresh result: it normalises the speaker blocks, fills the text box and stats,
        /// enables copy and save, shows the player, then rebuilds the line time map, search and
        /// tool states. It ends by taking the displayed text as the saved baseline, so "save edits"
        /// stays disabled until the user changes something.
        /// </summary>
        private void DisplayResult(string text, double duration)
        {
            if (txtTranscription.InvokeRequired)
            {
                txtTranscription.Invoke(new Action(() => DisplayResult(text, duration)));
                return;
            }

            // Konuşmacı blokları görüntüleme için normalleştirilir.
            string displayText = _exportService.NormalizeSpeakerBlocksForDisplay(text);

            // Restores the normal colour after an earlier error; red text is what the tool-state
            // checks treat as "no result".
            txtTranscription.ForeColor = TextDark; // Metin rengini standart moda iade et
            txtTranscription.Text = displayText;
            // Words are runs of characters between spaces, tabs and line breaks.
            int wordCount = displayText.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length;
            lblStats.Text = $"Kelime: {wordCount} | Karakter: {displayText.Length} | Süre: {duration:F1} sn";
            btnCopy.Enabled = true;
            btnSave.Enabled = true;

            // Oynatıcıyı döküm işlendiğinde hazırla
            SetAudioControlsVisible(true);
            // Cleared before OnResultDisplayed so exports use the current file's name and hash
            // rather than those of an earlier history entry.
            ClearHistoryContext();
            OnResultDisplayed();
            // Must come after the text is set, because the baseline is the text as shown after
            // normalisation.
            MarkResultAsSaved();
        }

        /// <summary>
        /// Writes the error into the transcript box in red. Red text disables search and rename and
        /// hides the server save button until a new result arrives.
        /// </summary>
        private void DisplayError(string errorMessage)
        {
            if (txtTranscription.InvokeRequired)
            {
                txtTranscription.Invoke(new Action(() => DisplayError(errorMessage)));
                return;
            }

            txtTranscription.Text = $"HATA: {errorMessage}";
            // The red colour is the marker the tool-state checks look for.
            txtTranscription.ForeColor = Color.Red;
            UpdateStatus($"Hata: {errorMessage}", Color.Red);
        }

        /// <summary>
        /// Copies the whole box, including any edits the user made.
        /// </summary>
        private void CopyText()
        {
            if (!string.IsNullOrEmpty(txtTranscription.Text))
            {
                Clipboard.SetText(txtTranscription.Text);
                UpdateStatus("Metin panoya kopyalandı.", Color.Green);
                
                // 3 saniye sonra durumu sıfırla
                var timer = new System.Windows.Forms.Timer { Interval = 3000 };
                // The one-shot timer stops and disposes itself in its own tick, so each copy
                // leaves nothing running.
                timer.Tick += (s, e) => 
                {
                    UpdateStatus("Hazır", TextMuted);
                    timer.Stop();
                    timer.Dispose();
                };
                timer.Start();
            }
        }

        /// <summary>
        /// Saves in the format chosen by the extension. Word output gets the source name and hash,
        /// subtitles get the text only, and every other extension is written as plain text with a
        /// source and hash footer. The extension is lowercased, so "x.TXT" and "x.txt" behave the
        /// same.
        /// </summary>
        private void SaveText()
        {
            // Also blocks the shortcut path during a run, even if some text is on screen.
            if (_isProcessing || string.IsNullOrWhiteSpace(txtTranscription.Text))
            {
                MessageBox.Show("Kaydedilecek döküm metni bulunmuyor.", "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            using (var saveFileDialog = new SaveFileDialog())
            {
                saveFileDialog.Filter = "Word Belgesi (*.docx)|*.docx|Metin Dosyası (*.txt)|*.txt|SubRip Altyazı (*.srt)|*.srt|WebVTT Altyazı (*.vtt)|*.vtt|Tüm Dosyalar (*.*)|*.*";
                saveFileDialog.Title = "Dökümü Kaydet";
                saveFileDialog.DefaultExt = "docx";
                saveFileDialog.AddExtension = true;

                if (saveFileDialog.ShowDialog(this) == DialogResult.OK)
                {
                    var filePath = saveFileDialog.FileName;
                    // The extension comes from the final name, which the dialog fills in as .docx
                    // when the user typed none.
                    var extension = Path.GetExtension(filePath).ToLower();

                    try
                    {
                        // Exceptions from any writer are caught below and shown; the status and
                        // the file opening happen only after a successful write.
                        if (extension == ".docx")
                        {
                            _exportService.SaveAsDocx(filePath, txtTranscription.Text, ExportSourceName(), ExportSourceHash());
                        }
                        else if (extension == ".srt")
                            _exportService.SaveAsSrt(filePath, txtTranscription.Text);
                        else if (extension == ".vtt")
                            _exportService.SaveAsVtt(filePath, txtTranscription.Text);
                        else
                            _exportService.SaveAsTxt(filePath,
                                ExportService.AppendSourceHashFooter(txtTranscription.Text, ExportSourceName(), ExportSourceHash()));

                        UpdateStatus("Döküm kaydedildi ve açılıyor...", Color.Green);

                        // Kaydedilen dosyayı varsayılan uygulamayla otomatik aç
                        OpenSavedFile(filePath);

                        // 3 saniye sonra durumu sıfırla
                        var timer = new System.Windows.Forms.Timer { Interval = 3000 };
                        timer.Tick += (s, e) =>
                        {
                            UpdateStatus("Hazır", TextMuted);
                            timer.Stop();
                            timer.Dispose();
                        };
                        timer.Start();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Dosya kaydedilirken hata oluştu: {ex.Message}", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Opens the saved file with its associated application through the shell. A failure to
        /// open does not undo the save; it only changes the status text.
        /// </summary>
        private void OpenSavedFile(string filePath)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
                {
                    // UseShellExecute is needed to open a document path rather than start an
                    // executable.
                    var startInfo = new ProcessStartInfo(filePath) { UseShellExecute = true };
                    Process.Start(startInfo);
                }
            }
            catch (Exception ex)
            {
                // Replaces the earlier "opening" status so the user knows the save itself
                // succeeded.
                Console.WriteLine($"Kaydedilen dosya açılamadı: {ex.Message}");
                UpdateStatus($"Döküm kaydedildi: {Path.GetFileName(filePath)} (dosya otomatik açılamadı)", Color.Green);
            }
        }

        // Modern Ses Oynatıcı Kontrollerini Yapılandırır
        private void ConfigureAudioPlayerUI()
        {
            // Simgeleri ▶ ve ■ ikonlarıyla değiştirelim
            btnPlayPause.Text = "▶";
            btnStop.Text = "■";
            
            trackBarAudio.Minimum = 0;
            trackBarAudio.Maximum = 100;
            trackBarAudio.Value = 0;

            // Oynatıcı Durumu Değiştiğinde UI Simgelerini Güncelleme Event'i
            _audioPlayerService.PlaybackStateChanged += (s, e) => 
            {
                // The player may raise its state event from a non-UI thread, so BeginInvoke queues
                // the update without blocking that thread.
                if (this.InvokeRequired)
                {
                    this.BeginInvoke(new Action(UpdatePlayerUIState));
                }
                else
                {
                    UpdatePlayerUIState();
                }
            };

            // Sayaç (Timer) ile trackbarı ve süreyi sürekli güncelleme (Progress slider animasyonu)
            _playbackSyncTimer = new System.Windows.Forms.Timer();
            // Half a second keeps the slider and time label moving without a tick per frame; the
            // timer starts only while playing.
            _playbackSyncTimer.Interval = 500; // 500ms'de bir güncelle
            _playbackSyncTimer.Tick += PlaybackSyncTimer_Tick;
            
            // Başlangıç durumunu ayarla
            EnableAudioControls(false);
        }

        /// <summary>
        /// Syncs the play and pause icon, the stop button and the sync timer with the player. The
        /// timer runs only while audio plays, so a paused or stopped player costs no ticks.
        /// </summary>
        private void UpdatePlayerUIState()
        {
            btnPlayPause.Text = _audioPlayerService.IsPlaying ? "⏸" : "▶";
            btnStop.Enabled = _audioPlayerService.HasFile;
            
            // Starting an already running Windows Forms timer has no effect, so repeated calls are
            // harmless.
            if (_audioPlayerService.IsPlaying)
            {
                _playbackSyncTimer.Start();
            }
            else
            {
                _playbackSyncTimer.Stop();
            }
            
            lblPlayerStatus.Text = _audioPlayerService.FormattedStatus;
        }

        /// <summary>
        /// Moves the slider to the player's progress and refreshes the time text while a file is
        /// loaded.
        /// </summary>
        private void PlaybackSyncTimer_Tick(object sender, EventArgs e)
        {
            if (_audioPlayerService.HasFile)
            {
                // TrackBar.Value throws outside Minimum..Maximum, so the rounded percentage is
                // clamped first: 100.4 rounds to 100 and stays valid.
                int percentage = (int)Math.Round(_audioPlayerService.ProgressPercentage);
                // 0-100 skalını TrackBar'ın dinamik sınırlarına güvenli şekilde çek
                trackBarAudio.Value = Math.Max(trackBarAudio.Minimum, Math.Min(percentage, trackBarAudio.Maximum));
                lblPlayerStatus.Text = _audioPlayerService.FormattedStatus;
            }
        }

        /// <summary>
        /// Toggles playback of _filePath, the extracted audio for videos, after checking the file
        /// still exists on disk.
        /// </summary>
        private void BtnPlayPause_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(_filePath) || !File.Exists(_filePath))
            {
                MessageBox.Show("Lütfen önce bir ses dosyası seçin.", "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            
            // The icon is refreshed here as well as from the event, so the button changes at once
            // even if the event arrives later.
            _audioPlayerService.TogglePlayPause();
            UpdatePlayerUIState();
        }

        private void BtnStop_Click(object sender, EventArgs e)
        {
            _audioPlayerService.Stop();
            // Resets the slider immediately; the sync timer is stopped by UpdatePlayerUIState
            // because playback has ended.
            trackBarAudio.Value = 0;
            UpdatePlayerUIState();
        }

        // TrackBar (Sürükleyici) kaydırıldığında oynatılan sesi ilgili konuma atla
        private void TrackBarAudio_Scroll(object sender, EventArgs e)
        {
            // The slider value is a percentage, passed straight to the player's percentage seek.
            _audioPlayerService.SeekToPercentage(trackBarAudio.Value);
            lblPlayerStatus.Text = _audioPlayerService.FormattedStatus;
        }

        /// <summary>
        /// The label is disabled too, so its text greys out when no audio is loaded.
        /// </summary>
        private void EnableAudioControls(bool enable)
        {
            btnPlayPause.Enabled = enable;
            btnStop.Enabled = enable;
            trackBarAudio.Enabled = enable;
            lblPlayerStatus.Enabled = enable;
        }

        /// <summary>
        /// After the dialog closes, the summary is refreshed and the player enabled only for
        /// non-video files; for a video the conversion callback enables it once the audio exists.
        /// </summary>
        private void BtnSelectFile_Click(object sender, EventArgs e)
        {
            SelectFile();
            if (!string.IsNullOrEmpty(_filePath))
            {
                // Also runs when the dialog was cancelled or a batch was opened, as long as a file
                // was already selected.
                UpdateSelectedFileSummary();
                EnableAudioControls(!_audioProcessingService.IsVideoFile(_filePath));
            }
        }

        /// <summary>
        /// Clicks during a run are ignored; the button is also disabled then.
        /// </summary>
        private void BtnTranscribe_Click(object sender, EventArgs e)
        {
            if (!_isProcessing)
            {
                StartTranscription();
            }
        }

        /// <summary>
        /// Formun herhangi bir yerine sürüklenen ses ya da video dosyasını mevcut dosya seçimi ile aynı
        /// akışta (HandleSelectedFile) işler: dosya doğrulama, video -> ses dönüştürme, önizleme ve döküm.
        /// Birden çok dosya bırakılırsa toplu döküm ekranı açılır.
        /// </summary>
        private void ConfigureDragAndDrop()
        {
            // Dropping works on the form and on the child controls listed below, all with the same
            // two handlers.
            this.AllowDrop = true;
            this.DragEnter += Form_DragEnter;
            this.DragDrop += Form_DragDrop;

            // Alt denetimlere bırakılan dosyalar forma iletilmediği için onlara da aynı
            // işleyiciler bağlanır.
            if (_fileCardPanel != null)
            {
                _fileCardPanel.AllowDrop = true;
                _fileCardPanel.DragEnter += Form_DragEnter;
                _fileCardPanel.DragDrop += Form_DragDrop;
            }
            if (txtFilePath != null)
            {
                txtFilePath.AllowDrop = true;
                txtFilePath.DragEnter += Form_DragEnter;
                txtFilePath.DragDrop += Form_DragDrop;
            }
            if (txtTranscription != null)
            {
                txtTranscription.AllowDrop = true;
                txtTranscription.DragEnter += Form_DragEnter;
                txtTranscription.DragDrop += Form_DragDrop;
            }
        }

        /// <summary>
        /// Shows the copy cursor when at least one dragged file has a supported extension; during a
        /// run or for unsupported files the drop is refused.
        /// </summary>
        private void Form_DragEnter(object sender, DragEventArgs e)
        {
            if (_isProcessing)
            {
                e.Effect = DragDropEffects.None;
                return;
            }

            // Only file drops from the shell count; dragged text or other formats get no effect.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // One supported file is enough to allow the drop; each file is checked again later
                // by the single-file or batch path.
                if (files != null && files.Any(f => _audioProcessingService.ValidateFileExtension(Path.GetExtension(f))))
                {
                    e.Effect = DragDropEffects.Copy;
                    return;
                }
            }

            e.Effect = DragDropEffects.None;
        }

        /// <summary>
        /// Several files open the batch window; exactly one goes through HandleSelectedFile with
        /// its normal validation.
        /// </summary>
        private void Form_DragDrop(object sender, DragEventArgs e)
        {
            if (_isProcessing)
            {
                return;
            }

            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files != null && files.Length > 1)
                {
                    // BeginInvoke lets the drop operation finish before the modal batch window
                    // opens, so the program the files were dragged from is not left waiting on the
                    // drag.
                    BeginInvoke(new Action(() => OpenBatchTranscription(files)));
                    return;
                }
                if (files != null && files.Length == 1)
                {
                    // HandleSelectedFile checks existence and extension itself, so an unsupported
                    // single file still gets the format warning.
                    HandleSelectedFile(files[0]);
                }
            }
        }

        // Text Box'ta metin karakter/kelime sayacını hesaplar ve Label üzerinde gösterir
        private void UpdateTextStatistics()
        {
            // Can be raised during construction before both controls exist.
            if (txtTranscription == null || lblStats == null) return;

            string text = txtTranscription.Text ?? string.Empty;
            int charCount = text.Length;
            // "Merhaba dünya\r\nSelam" gives 3 words and 20 characters, since the two line-break
            // characters count toward the length.
            int wordCount = text.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length;

            lblStats.Text = $"Kelime: {wordCount} | Karakter: {charCount}";
            // Copy and save follow the text, but never during a run.
            btnCopy.Enabled = !_isProcessing && !string.IsNullOrWhiteSpace(text);
            btnSave.Enabled = !_isProcessing && !string.IsNullOrWhiteSpace(text);
        }

        // Klavye kısayolları
        private void TranscriptionForm_KeyDown(object sender, KeyEventArgs e)
        {
            // SuppressKeyPress stops each shortcut key from also reaching the focused text box.
            // Ctrl+S needs text and Ctrl+Enter the enabled start button (a selected file whose video
            // conversion has finished), both only while idle; Escape cancels a running run.
            if (e.Control && e.KeyCode == Keys.F)
            {
                e.SuppressKeyPress = true;
                FocusSearch();
            }
            else if (e.Control && e.KeyCode == Keys.O)
            {
                e.SuppressKeyPress = true;
                if (!_isProcessing)
                {
                    SelectFile();
                }
            }
            else if (e.Control && e.KeyCode == Keys.S)
            {
                e.SuppressKeyPress = true;
                if (!_isProcessing && !string.IsNullOrWhiteSpace(txtTranscription.Text))
                {
                    SaveText();
                }
            }
            else if (e.Control && e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                if (!_isProcessing && !string.IsNullOrEmpty(_filePath) && btnTranscribe.Enabled)
                {
                    StartTranscription();
                }
            }
            else if (e.KeyCode == Keys.Escape && _isProcessing)
            {
                e.SuppressKeyPress = true;
                _cancellationTokenSource?.Cancel();
            }
        }

        private void BtnCopy_Click(object sender, EventArgs e)
        {
            CopyText();
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            SaveText();
        }

        private void LblStats_Click(object sender, EventArgs e)
        {
        }

        private void LblTitle_Click(object sender, EventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = Config.WebBaseUrl, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Web sayfası açılırken hata oluştu: {ex.Message}", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Refreshes the balance text and e-mail entry before showing the menu just below the
        /// button, in screen coordinates.
        /// </summary>
        private void BtnDropDown_Click(object sender, EventArgs e)
        {
            UpdateMenuCredit();
            // The menu opens at the button's bottom-left corner converted to screen coordinates.
            Point menuLocation = btnDropDown.PointToScreen(new Point(0, btnDropDown.Height));
            contextMenuStrip1.Show(menuLocation);
        }

        private void MenuItemKontrolPaneli_Click(object sender, EventArgs e)
        {
            OpenUrlWithAutoLogin("");
        }

        private void MenuItemKrediSatinAl_Click(object sender, EventArgs e)
        {
            OpenUrlWithAutoLogin("pricing.php", Config.PurchaseUrl);
        }

        private void MenuItemCevirilerim_Click(object sender, EventArgs e)
        {
            ShowHistory();
        }

        // Web sitesindeki sayfayı otomatik girişli bağlantıyla açar; bağlantı alınamazsa yedek adrese gider.
        private void OpenUrlWithAutoLogin(string pageName, string fallbackUrl = null)
        {
            // Tries an auto-login link first, then the fallback address, and otherwise shows an
            // error naming the page. An empty page name, as used for the control panel entry, is
            // passed on as is.
            try
            {
                // The client builds the link; a null or empty result means no link could be made.
                string url = _apiClient.GetAutoLoginUrl(pageName);
                if (!string.IsNullOrEmpty(url))
                {
                    Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                }
                else if (!string.IsNullOrEmpty(fallbackUrl))
                {
                    Process.Start(new ProcessStartInfo { FileName = fallbackUrl, UseShellExecute = true });
                }
                else
                {
                    MessageBox.Show($"{pageName} sayfasına erişim sağlanamadı.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Sayfa açılırken hata oluştu: {ex.Message}", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// After confirmation, cancels any run, clears the stored sign-in and sets IsLoggedOut
        /// before closing, so FormClosing skips its own exit question.
        /// </summary>
        private void MenuItemCikisYap_Click(object sender, EventArgs e)
        {
            var result = MessageBox.Show("Oturumunuzu kapatmak istediğinizden emin misiniz?", "Çıkış Onayı",
                                         MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result == DialogResult.Yes)
            {
                try
                {
                    // Stops polling or chunking of a running job before the sign-in data is
                    // removed.
                    _cancellationTokenSource?.Cancel();
                    _apiClient?.ClearAuthInfo();
                    // Must be set before Close, because FormClosing reads it to decide whether to
                    // ask.
                    IsLoggedOut = true;
                    this.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Çıkış yapılırken bir hata oluştu: {ex.Message}", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Forgets the temp audio path, then deletes the file.
        /// </summary>
        private void DeleteExtractedAudioFile()
        {
            string path = _extractedAudioPath;
            // Cleared before deleting, so the field never keeps pointing at a file that was
            // already removed, even when the delete fails.
            _extractedAudioPath = null;
            TryDeleteFile(path);
        }

        // Yalnızca uygulamanın geçici klasöründeki dosyayı (ve boş kalan klasörünü) siler.
        private static void TryDeleteFile(string path)
        {
            // Null or blank paths are ignored, so callers need not check for a missing temp file.
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }
            // Only files inside the application's temp directory are ever deleted, so the user's
            // own picked audio can never be removed by this helper.
            if (!AudioProcessingService.IsInAppTempDirectory(path))
            {
                return;
            }

            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                // The folder is removed only when empty, so another temp file still in use there
                // keeps it alive.
                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory) &&
                    !Directory.EnumerateFileSystemEntries(directory).Any())
                {
                    Directory.Delete(directory);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Geçici dosya silinemedi: {ex.Message}");
            }
        }

        // Form kapandığında: son durumu kaydet, işlem durdur ve kaynakları temizle
        private void TranscriptionForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Kullanıcı kapatırken onay istenir. Oturum korunur; işlem sunucuda sürerse sonuç
            // web sitesindeki Geçmiş sayfasından alınabilir.
            if (!IsLoggedOut && e.CloseReason == CloseReason.UserClosing)
            {
                // The question depends on whether a run is active, and warns that a job already
                // sent keeps going on the server.
                var soruMesaji = _isProcessing
                    ? "Döküm devam ediyor. Kayıt sunucuya gönderildiyse işlem sunucuda sürer ve kredi düşülür; " +
                      "sonucu web sitesindeki Geçmiş sayfasından görebilirsiniz.\n\nYine de çıkmak istiyor musunuz?"
                    : "Uygulamadan çıkmak istediğinize emin misiniz?";

                var result = MessageBox.Show(soruMesaji, "Çıkış Onayı",
                                             MessageBoxButtons.YesNo,
                                             MessageBoxIcon.Question);

                // Any answer other than Yes keeps the form open; in that case none of the cleanup
                // below runs.
                if (result != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
            }

            // Son pencere konumu/boyutu sonraki açılış için saklanır.
            WindowPlacement.Save(this);
            
            // Devam eden işlemi durdur
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            

            // Timer'ı durdur
            if (_creditUpdateTimer != null)
            {
                _creditUpdateTimer.Stop();
                _creditUpdateTimer.Dispose();
                _creditUpdateTimer = null;
            }

            // Ses oynatıcı servisini temizle
            if (_playbackSyncTimer != null)
            {
                _playbackSyncTimer.Stop();
                _playbackSyncTimer.Dispose();
                _playbackSyncTimer = null;
            }
            // Releases the audio output and file handles so the temp file can be deleted next.
            _audioPlayerService?.Dispose();

            // Runs after the player is disposed, so the extracted audio is no longer held open.
            DeleteExtractedAudioFile();

            // Uygulamanın geçici klasöründe kalmış artık dosyalar temizlenir.
            try
            {
                // Clears leftovers from earlier sessions; any failure is ignored so closing always
                // completes.
                AudioProcessingService.CleanupOrphanedTempFiles();
            }
            catch
            {
            }
        }
        
        /// <summary>
        /// Releases the components container, which owns the context menu.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        
        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TranscriptionForm));
            this.lblTitle = new System.Windows.Forms.Label();
            this.btnSelectFile = new System.Windows.Forms.Button();
            this.txtFilePath = new System.Windows.Forms.TextBox();
            this.btnTranscribe = new System.Windows.Forms.Button();
            this.txtTranscription = new System.Windows.Forms.TextBox();
            this.lblStatus = new System.Windows.Forms.Label();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.lblStats = new System.Windows.Forms.Label();
            this.btnCopy = new System.Windows.Forms.Button();
            this.btnSave = new System.Windows.Forms.Button();
            this.chkSpeakerLabels = new System.Windows.Forms.CheckBox();
            this.chkTimeLabels = new System.Windows.Forms.CheckBox();
            this.btnDropDown = new System.Windows.Forms.Button();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.menuItemKontrolPaneli = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemKrediSatinAl = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemCevirilerim = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemCikisYap = new System.Windows.Forms.ToolStripMenuItem();
            this.btnPlayPause = new System.Windows.Forms.Button();
            this.btnStop = new System.Windows.Forms.Button();
            this.trackBarAudio = new System.Windows.Forms.TrackBar();
            this.lblPlayerStatus = new System.Windows.Forms.Label();
            this.contextMenuStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarAudio)).BeginInit();
            this.SuspendLayout();
            // 
            // lblTitle
            // 
            resources.ApplyResources(this.lblTitle, "lblTitle");
            this.lblTitle.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(29)))), ((int)(((byte)(84)))), ((int)(((byte)(207)))));
            this.lblTitle.Name = "lblTitle";
            // 
            // btnSelectFile
            // 
            this.btnSelectFile.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(240)))), ((int)(((byte)(245)))), ((int)(((byte)(255)))));
            this.btnSelectFile.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(29)))), ((int)(((byte)(84)))), ((int)(((byte)(207)))));
            resources.ApplyResources(this.btnSelectFile, "btnSelectFile");
            this.btnSelectFile.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(29)))), ((int)(((byte)(84)))), ((int)(((byte)(207)))));
            this.btnSelectFile.Name = "btnSelectFile";
            this.btnSelectFile.UseVisualStyleBackColor = false;
            this.btnSelectFile.Click += new System.EventHandler(this.BtnSelectFile_Click);
            // 
            // txtFilePath
            // 
            resources.ApplyResources(this.txtFilePath, "txtFilePath");
            this.txtFilePath.Name = "txtFilePath";
            this.txtFilePath.ReadOnly = true;
            // 
            // btnTranscribe
            // 
            resources.ApplyResources(this.btnTranscribe, "btnTranscribe");
            this.btnTranscribe.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(29)))), ((int)(((byte)(84)))), ((int)(((byte)(207)))));
            this.btnTranscribe.FlatAppearance.BorderSize = 0;
            this.btnTranscribe.ForeColor = System.Drawing.Color.White;
            this.btnTranscribe.Name = "btnTranscribe";
            this.btnTranscribe.UseVisualStyleBackColor = false;
            this.btnTranscribe.Click += new System.EventHandler(this.BtnTranscribe_Click);
            // 
            // txtTranscription
            // 
            resources.ApplyResources(this.txtTranscription, "txtTranscription");
            this.txtTranscription.Name = "txtTranscription";
            // 
            // lblStatus
            // 
            resources.ApplyResources(this.lblStatus, "lblStatus");
            this.lblStatus.ForeColor = System.Drawing.Color.Black;
            this.lblStatus.Name = "lblStatus";
            // 
            // progressBar
            // 
            resources.ApplyResources(this.progressBar, "progressBar");
            this.progressBar.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(29)))), ((int)(((byte)(84)))), ((int)(((byte)(207)))));
            this.progressBar.Name = "progressBar";
            this.progressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            // 
            // lblStats
            // 
            resources.ApplyResources(this.lblStats, "lblStats");
            this.lblStats.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.lblStats.Name = "lblStats";
            this.lblStats.Click += new System.EventHandler(this.LblStats_Click);
            // 
            // btnCopy
            // 
            resources.ApplyResources(this.btnCopy, "btnCopy");
            this.btnCopy.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(240)))), ((int)(((byte)(245)))), ((int)(((byte)(255)))));
            this.btnCopy.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(29)))), ((int)(((byte)(84)))), ((int)(((byte)(207)))));
            this.btnCopy.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(29)))), ((int)(((byte)(84)))), ((int)(((byte)(207)))));
            this.btnCopy.Name = "btnCopy";
            this.btnCopy.UseVisualStyleBackColor = false;
            this.btnCopy.Click += new System.EventHandler(this.BtnCopy_Click);
            // 
            // btnSave
            // 
            resources.ApplyResources(this.btnSave, "btnSave");
            this.btnSave.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(240)))), ((int)(((byte)(245)))), ((int)(((byte)(255)))));
            this.btnSave.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(29)))), ((int)(((byte)(84)))), ((int)(((byte)(207)))));
            this.btnSave.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(29)))), ((int)(((byte)(84)))), ((int)(((byte)(207)))));
            this.btnSave.Name = "btnSave";
            this.btnSave.UseVisualStyleBackColor = false;
            this.btnSave.Click += new System.EventHandler(this.BtnSave_Click);
            // 
            // chkSpeakerLabels
            // 
            this.chkSpeakerLabels.Checked = true;
            this.chkSpeakerLabels.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkSpeakerLabels.Cursor = System.Windows.Forms.Cursors.Hand;
            resources.ApplyResources(this.chkSpeakerLabels, "chkSpeakerLabels");
            this.chkSpeakerLabels.Name = "chkSpeakerLabels";
            this.chkSpeakerLabels.UseVisualStyleBackColor = true;
            // 
            // chkTimeLabels
            // 
            this.chkTimeLabels.Cursor = System.Windows.Forms.Cursors.Hand;
            resources.ApplyResources(this.chkTimeLabels, "chkTimeLabels");
            this.chkTimeLabels.Name = "chkTimeLabels";
            this.chkTimeLabels.UseVisualStyleBackColor = true;
            // 
            // btnDropDown
            // 
            resources.ApplyResources(this.btnDropDown, "btnDropDown");
            this.btnDropDown.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(29)))), ((int)(((byte)(84)))), ((int)(((byte)(207)))));
            this.btnDropDown.FlatAppearance.BorderSize = 0;
            this.btnDropDown.ForeColor = System.Drawing.Color.White;
            this.btnDropDown.Name = "btnDropDown";
            this.btnDropDown.UseVisualStyleBackColor = false;
            this.btnDropDown.Click += new System.EventHandler(this.BtnDropDown_Click);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuItemKontrolPaneli,
            this.menuItemKrediSatinAl,
            this.menuItemCevirilerim,
            this.menuItemCikisYap});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.ShowImageMargin = false;
            resources.ApplyResources(this.contextMenuStrip1, "contextMenuStrip1");
            // 
            // menuItemKontrolPaneli
            // 
            this.menuItemKontrolPaneli.Name = "menuItemKontrolPaneli";
            resources.ApplyResources(this.menuItemKontrolPaneli, "menuItemKontrolPaneli");
            this.menuItemKontrolPaneli.Click += new System.EventHandler(this.MenuItemKontrolPaneli_Click);
            // 
            // menuItemKrediSatinAl
            // 
            this.menuItemKrediSatinAl.Name = "menuItemKrediSatinAl";
            resources.ApplyResources(this.menuItemKrediSatinAl, "menuItemKrediSatinAl");
            this.menuItemKrediSatinAl.Click += new System.EventHandler(this.MenuItemKrediSatinAl_Click);
            // 
            // menuItemCevirilerim
            // 
            this.menuItemCevirilerim.Name = "menuItemCevirilerim";
            resources.ApplyResources(this.menuItemCevirilerim, "menuItemCevirilerim");
            this.menuItemCevirilerim.Click += new System.EventHandler(this.MenuItemCevirilerim_Click);
            // 
            // menuItemCikisYap
            // 
            this.menuItemCikisYap.Name = "menuItemCikisYap";
            resources.ApplyResources(this.menuItemCikisYap, "menuItemCikisYap");
            this.menuItemCikisYap.Click += new System.EventHandler(this.MenuItemCikisYap_Click);
            // 
            // btnPlayPause
            // 
            resources.ApplyResources(this.btnPlayPause, "btnPlayPause");
            this.btnPlayPause.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(29)))), ((int)(((byte)(84)))), ((int)(((byte)(207)))));
            this.btnPlayPause.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(29)))), ((int)(((byte)(84)))), ((int)(((byte)(207)))));
            this.btnPlayPause.ForeColor = System.Drawing.Color.White;
            this.btnPlayPause.Name = "btnPlayPause";
            this.btnPlayPause.UseVisualStyleBackColor = false;
            this.btnPlayPause.Click += new System.EventHandler(this.BtnPlayPause_Click);
            // 
            // btnStop
            // 
            resources.ApplyResources(this.btnStop, "btnStop");
            this.btnStop.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(29)))), ((int)(((byte)(84)))), ((int)(((byte)(207)))));
            this.btnStop.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(29)))), ((int)(((byte)(84)))), ((int)(((byte)(207)))));
            this.btnStop.ForeColor = System.Drawing.Color.White;
            this.btnStop.Name = "btnStop";
            this.btnStop.UseVisualStyleBackColor = false;
            this.btnStop.Click += new System.EventHandler(this.BtnStop_Click);
            // 
            // trackBarAudio
            // 
            resources.ApplyResources(this.trackBarAudio, "trackBarAudio");
            this.trackBarAudio.BackColor = System.Drawing.Color.White;
            this.trackBarAudio.Name = "trackBarAudio";
            this.trackBarAudio.TickStyle = System.Windows.Forms.TickStyle.None;
            this.trackBarAudio.Scroll += new System.EventHandler(this.TrackBarAudio_Scroll);
            // 
            // lblPlayerStatus
            // 
            resources.ApplyResources(this.lblPlayerStatus, "lblPlayerStatus");
            this.lblPlayerStatus.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(29)))), ((int)(((byte)(84)))), ((int)(((byte)(207)))));
            this.lblPlayerStatus.Name = "lblPlayerStatus";
            // 
            // TranscriptionForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.lblPlayerStatus);
            this.Controls.Add(this.trackBarAudio);
            this.Controls.Add(this.btnStop);
            this.Controls.Add(this.btnPlayPause);
            this.Controls.Add(this.chkSpeakerLabels);
            this.Controls.Add(this.chkTimeLabels);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.btnCopy);
            this.Controls.Add(this.lblStats);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.txtTranscription);
            this.Controls.Add(this.btnTranscribe);
            this.Controls.Add(this.txtFilePath);
            this.Controls.Add(this.btnSelectFile);
            this.Controls.Add(this.btnDropDown);
            this.Controls.Add(this.lblTitle);
            this.Name = "TranscriptionForm";
            this.contextMenuStrip1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.trackBarAudio)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
        /// <summary>
        /// Appears only for a result tied to exactly one server record; it sends the edited text
        /// back to that record.
        /// </summary>
        private Button _btnSaveToServer;
        /// <summary>
        /// Text last known to match the server record. It is null before any result, and the save
        /// button is enabled only while the text box differs from it.
        /// </summary>
        private string _savedServerText;
        /// <summary>
        /// Server record ids of the result on screen, one per uploaded part; saving edits and
        /// single-record renaming need exactly one.
        /// </summary>
        private readonly List<int> _lastTranscriptionIds = new List<int>();
        /// <summary>
        /// Start time in seconds of each segment across all parts, in order, with -1 for segments
        /// whose start is unknown.
        /// </summary>
        private readonly List<double> _lastSegmentStarts = new List<double>();
        /// <summary>
        /// Set only when a result came from history; export name and hash then come from that
        /// record instead of the current selection.
        /// </summary>
        private string _historySourceName;
        private string _historySourceSha256;
        /// <summary>
        /// Blocks a second save while the first is still in flight and keeps the button disabled
        /// meanwhile.
        /// </summary>
        private bool _savingToServer;
        private Panel _resultToolsPanel;
        private TextBox _txtSearch;
        private Button _btnSearchPrev;
        private Button _btnSearchNext;
        private Label _lblSearchCount;
        /// <summary>
        /// Character positions of every match in the transcript, in ascending order.
        /// </summary>
        private List<int> _searchMatches = new List<int>();
        /// <summary>
        /// Position in _searchMatches of the highlighted match; -1 means none.
        /// </summary>
        private int _searchIndex = -1;
        private Button _btnRenameSpeakers;
        /// <summary>
        /// Same length as the transcript's line list, with -1 on lines that have no known time.
        /// </summary>
        private List<double> _lineStartMap; // satır başına zaman etiketi (çift tıklayınca oynatma)

        /// <summary>
        /// Adds the server save button to the result row and two more menu entries. It does nothing
        /// without the result tools panel or when it has already run.
        /// </summary>
        private void ConfigureExtraFeatures()
        {
            // Requires ConfigureResultTools to have run first, because the button is placed
            // relative to the rename button.
            if (_btnSaveToServer != null || _resultToolsPanel == null)
            {
                return;
            }

            _btnSaveToServer = MakeToolButton("☁ Düzeltmeleri web'e kaydet", new Point(0, 2), 100);
            // Width is the measured text plus 24 px of padding, so the caption fits at the current
            // font.
            int width = TextRenderer.MeasureText("☁ Düzeltmeleri web'e kaydet", _btnSaveToServer.Font).Width + 24;
            _btnSaveToServer.Size = new Size(width, 28);
            // Sits 6 px left of the rename button; both are anchored right, so they move together
            // on resize.
            _btnSaveToServer.Location = new Point(_btnRenameSpeakers.Left - 6 - width, 2);
            if (_lblSearchCount != null)
            {
                // Shrinks the match-count label so it does not run under the new button, keeping
                // at least 60 px. With the rename button at 530 and a measured width of 190, the
                // button starts at 334, leaving 28 px, so the label becomes 60 px wide.
                _lblSearchCount.Width = Math.Min(_lblSearchCount.Width, Math.Max(60, _btnSaveToServer.Left - 4 - _lblSearchCount.Left));
            }
            _btnSaveToServer.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _btnSaveToServer.Visible = false;
            // Async lambda; SaveEditedTextToServerAsync catches its own errors, so none escape the
            // click.
            _btnSaveToServer.Click += async (s, e) => await SaveEditedTextToServerAsync();
            _optionsToolTip?.SetToolTip(_btnSaveToServer, "Metinde yaptığınız düzeltmeleri web sitesindeki Dökümlerim kaydına yazar.");
            _resultToolsPanel.Controls.Add(_btnSaveToServer);

            // Metin düzenlendiğinde kaydet düğmesinin durumunu güncelle.
            txtTranscription.TextChanged += (s, e) => UpdateServerSaveButton();

            // Kredi geçmişi ve destek — web sitesindeki sayfalara otomatik girişli açılır.
            var creditHistoryItem = new ToolStripMenuItem("Kredi Kullanım Geçmişi");
            creditHistoryItem.Click += (s, e) => OpenUrlWithAutoLogin("credits.php");
            var supportItem = new ToolStripMenuItem("Destek");
            supportItem.Click += (s, e) => OpenUrlWithAutoLogin("support.php");

            // The new entries go just above the logout entry, or at the end if it is not found.
            int exitIndex = contextMenuStrip1.Items.IndexOf(menuItemCikisYap);
            if (exitIndex < 0)
            {
                exitIndex = contextMenuStrip1.Items.Count;
            }
            contextMenuStrip1.Items.Insert(exitIndex, creditHistoryItem);
            contextMenuStrip1.Items.Insert(exitIndex + 1, supportItem);
        }

        /// <summary>
        /// Visible only for an idle, non-error result backed by exactly one record. Enabled only
        /// when the text differs from the saved baseline and no save is running; a multi-part
        /// result hides the button because one edited text cannot be split back onto several
        /// records.
        /// </summary>
        private void UpdateServerSaveButton()
        {
            if (_btnSaveToServer == null)
            {
                return;
            }
            // Red text means an error message is on screen, not a result.
            bool hasResult = !_isProcessing && !string.IsNullOrWhiteSpace(txtTranscription.Text) && txtTranscription.ForeColor != Color.Red;
            _btnSaveToServer.Visible = hasResult && _lastTranscriptionIds.Count == 1;
            // A null baseline (no result yet) keeps the button disabled.
            _btnSaveToServer.Enabled = !_savingToServer && _savedServerText != null && txtTranscription.Text != _savedServerText;
        }

        /// <summary>
        /// Takes the current text as what the server holds, so the save button disables until the
        /// next edit.
        /// </summary>
        private void MarkResultAsSaved()
        {
            _savedServerText = txtTranscription.Text;
            UpdateServerSaveButton();
        }

        /// <summary>
        /// Writes the edited text to the single record on screen. Concurrent saves and multi-record
        /// results are refused, and on failure the baseline stays unchanged so the user can retry.
        /// </summary>
        private async Task SaveEditedTextToServerAsync()
        {
            if (_lastTranscriptionIds.Count != 1 || _savingToServer)
            {
                return;
            }
            string text = txtTranscription.Text;
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            // Set before the await and cleared in finally, so the button is disabled exactly while
            // the request runs.
            _savingToServer = true;
            UpdateServerSaveButton();
            try
            {
                await _apiClient.SaveEditedTranscriptionViaWebFlow(_lastTranscriptionIds[0], text);
                // The baseline becomes the text that was sent, not whatever is in the box now;
                // edits typed during the request keep the button enabled.
                _savedServerText = text;
                UpdateStatus("Düzeltmeleriniz kaydedildi. Güncel döküme ‘Dökümlerim’ sayfasından ulaşabilirsiniz.", Color.Green);
            }
            catch (Exception ex)
            {
                UpdateStatus("Web'e kaydedilemedi.", Color.Orange);
                MessageBox.Show(this, ex.Message, "Web'e kaydet", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                _savingToServer = false;
                UpdateServerSaveButton();
            }
        }

        /// <summary>
        /// Async void entry from the menu. History cannot open during a run. The modal list returns
        /// a record id, and the list window is disposed before the record loads.
        /// </summary>
        private async void ShowHistory()
        {
            if (_isProcessing)
            {
                MessageBox.Show(this, "Döküm devam ederken geçmiş açılamaz.", "Dökümlerim", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            int id;
            // The callback passed in opens the web history page through the auto-login link.
            using (var form = new HistoryForm(_apiClient.History, () => OpenUrlWithAutoLogin("history.php")))
            {
                if (form.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                id = form.SelectedId;
            }
            // The load happens after the list window is gone, so its prompts and messages appear
            // over this form.
            await LoadFromHistoryAsync(id);
        }

        /// <summary>
        /// Replaces the on-screen result with a stored record, after offering to keep unsaved
        /// edits. A record with no text leaves the current result untouched.
        /// </summary>
        private async Task LoadFromHistoryAsync(int id)
        {
            // Asked before any network call, so declining costs nothing.
            if (!ConfirmDiscardUnsavedEdits())
            {
                return;
            }
            UpdateStatus("Döküm yükleniyor…", TextMuted);
            try
            {
                var detail = await _apiClient.History.GetDetailAsync(id);
                // Checked before clearing anything, so an empty record does not wipe the current
                // result.
                if (string.IsNullOrWhiteSpace(detail.Text))
                {
                    UpdateStatus("Bu dökümde metin yok.", Color.Orange);
                    return;
                }

                // Clears ids, segments and history context first; the history fields are set after
                // this so the reset does not erase them.
                ResetResultTools();
                StopPlaybackForHistory();
                // The record's own id makes saving edits and renaming target it, and the single id
                // makes the save button visible.
                _lastTranscriptionIds.Add(detail.Id);
                // Geçmiş dökümünden dışa aktarmada kaydın kendi dosya adı ve kaydedilmiş hash
                // kullanılır; oturumda seçilmiş (farklı) bir dosyanın adı/hash'i geçersizdir.
                _historySourceName = string.IsNullOrWhiteSpace(detail.FileName) ? string.Empty : detail.FileName;
                _historySourceSha256 = string.IsNullOrWhiteSpace(detail.SourceSha256) ? null : detail.SourceSha256;
                string displayText = _exportService.NormalizeSpeakerBlocksForDisplay(detail.Text);
                txtTranscription.ForeColor = TextDark;
                txtTranscription.Text = displayText;
                int wordCount = displayText.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length;
                lblStats.Text = $"Kelime: {wordCount} | Karakter: {displayText.Length} | Süre: {detail.DurationSeconds:F1} sn";
                btnCopy.Enabled = true;
                btnSave.Enabled = true;
                // The loaded record has no local audio, so the player bar is hidden, and with no
                // segment times no line time map is built.
                SetAudioControlsVisible(false);
                OnResultDisplayed();
                // The loaded text is the server version, so it becomes the baseline.
                MarkResultAsSaved();
                UpdateStatus("Geçmişten açıldı: " + detail.FileName, PrimaryColor);
            }
            catch (Exception ex)
            {
                UpdateStatus("Döküm açılamadı.", Color.Orange);
                MessageBox.Show(this, ex.Message, "Dökümlerim", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Asks only when a single-record result has edits the server does not have; no result,
        /// unchanged text or a multi-part result never prompt.
        /// </summary>
        private bool ConfirmDiscardUnsavedEdits()
        {
            if (_savedServerText == null || txtTranscription.Text == _savedServerText || _lastTranscriptionIds.Count != 1)
            {
                return true;
            }
            return MessageBox.Show(this, "Ekrandaki dökümde web'e kaydedilmemiş değişiklikler var. Yine de başka bir döküm açılsın mı?",
                       "Dökümlerim", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        /// <summary>
        /// Goes through the stop button's click handler so the player, slider and icons are reset
        /// together; any error is ignored.
        /// </summary>
        private void StopPlaybackForHistory()
        {
            try
            {
                btnStop?.PerformClick();
            }
            catch
            {
            }
        }

        // Dışa aktarma başlığı ve SHA-256: geçmiş dökümü açıldıysa kaydın kendi dosya adı ve
        // kaydedilmiş hash; oturumda yapılan döküm için seçili dosya adı ve aynı dosyaya ait hash.
        private string ExportSourceName()
        {
            // A history record's own file name wins over whatever file is selected in this
            // session.
            if (_historySourceName != null)
            {
                return _historySourceName;
            }
            // Prefers the picked file (the video rather than its temp audio); only its file name,
            // not the folder, goes into exports.
            string source = !string.IsNullOrEmpty(_sourceMediaPath) ? _sourceMediaPath : _filePath;
            return string.IsNullOrEmpty(source) ? null : Path.GetFileName(source);
        }

        /// <summary>
        /// For a history record this is the record's stored hash, which may be null, and is never
        /// mixed with the current file's hash.
        /// </summary>
        private string ExportSourceHash()
        {
            return _historySourceName != null
                ? _historySourceSha256
                : CurrentSourceHashForExport();
        }

        /// <summary>
        /// Called whenever a new result replaces the screen, so exports stop using an old record's
        /// name and hash.
        /// </summary>
        private void ClearHistoryContext()
        {
            _historySourceName = null;
            _historySourceSha256 = null;
        }

        /// <summary>
        /// Builds the row between the status line and the transcript box with search, previous and
        /// next buttons, a match count and the rename button, once. It also wires the transcript's
        /// double-click playback and re-searches the text on edits.
        /// </summary>
        private void ConfigureResultTools()
        {
            if (_resultToolsPanel != null)
            {
                return;
            }

            // The row sits at y = 354, between the status label (330–352) and the transcript box,
            // which starts at 390.
            const int panelY = 354;
            _resultToolsPanel = new Panel
            {
                Location = new Point(20, panelY),
                Size = new Size(720, 32),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.Transparent
            };

            _txtSearch = new TextBox
            {
                Location = new Point(0, 4),
                Size = new Size(230, 24),
                Font = new Font("Segoe UI", 9.5f)
            };
            // Each keystroke searches again from the first match.
            _txtSearch.TextChanged += (s, e) => RunSearch(resetIndex: true);
            _txtSearch.KeyDown += (s, e) =>
            {
                // Enter goes to the next match and Shift+Enter to the previous one; suppressing
                // the key keeps it from beeping.
                if (e.KeyCode == Keys.Enter)
                {
                    e.SuppressKeyPress = true;
                    MoveSearch(e.Shift ? -1 : 1);
                }
                else if (e.KeyCode == Keys.Escape)
                {
                    e.SuppressKeyPress = true;
                    // Clearing the box raises TextChanged, which empties the match list and the
                    // count label.
                    _txtSearch.Text = string.Empty;
                }
            };

            _btnSearchPrev = MakeToolButton("▲", new Point(234, 3), 30);
            _btnSearchNext = MakeToolButton("▼", new Point(266, 3), 30);
            _btnSearchPrev.Click += (s, e) => MoveSearch(-1);
            _btnSearchNext.Click += (s, e) => MoveSearch(1);

            _lblSearchCount = new Label
            {
                Location = new Point(302, 8),
                Size = new Size(110, 18),
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = TextMuted,
                BackColor = Color.Transparent
            };

            _btnRenameSpeakers = MakeToolButton("👥 Konuşmacıları adlandır", new Point(530, 2), 190);
            _btnRenameSpeakers.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _btnRenameSpeakers.Click += (s, e) => ShowRenameSpeakersDialog();
            _btnRenameSpeakers.Visible = false;
            _optionsToolTip?.SetToolTip(_btnRenameSpeakers,
                "Şahıs 1, Tanık gibi etiketleri gerçek adlarla değiştirir; konuşma içeriği değişmez.");

            _resultToolsPanel.Controls.AddRange(new Control[] { _txtSearch, _btnSearchPrev, _btnSearchNext, _lblSearchCount, _btnRenameSpeakers });
            // Araç panelini forma ekle.
            base.Controls.Add(_resultToolsPanel);

            // Arama sonucu, odak metin kutusunda değilken de seçili görünsün.
            txtTranscription.HideSelection = false;
            txtTranscription.DoubleClick += TxtTranscription_DoubleClick;
            // Edits keep the current match position when possible, and the selection is not moved
            // while the user types.
            txtTranscription.TextChanged += (s, e) =>
            {
                if (_txtSearch != null && _txtSearch.TextLength > 0)
                {
                    RunSearch(resetIndex: false);
                }
            };
            _optionsToolTip?.SetToolTip(txtTranscription,
                "Bir satıra çift tıklayınca kaydın o anından çalar (zamanı bilinen satırlarda).");

            UpdateResultToolsState();
        }

        /// <summary>
        /// Shared style for the row's small buttons; the height is fixed at 28 px while the width
        /// comes from the caller.
        /// </summary>
        private Button MakeToolButton(string text, Point location, int width)
        {
            var button = new Button
            {
                Text = text,
                Location = location,
                Size = new Size(width, 28),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = PrimaryColor,
                BackColor = PrimaryLight,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderColor = Color.FromArgb(191, 219, 254);
            return button;
        }

        private void FocusSearch()
        {
            if (_txtSearch == null)
            {
                return;
            }
            _txtSearch.Focus();
            _txtSearch.SelectAll();
        }

        /// <summary>
        /// Clears everything that ties the screen to a server result: record ids, segment times,
        /// the line time map and history context. The transcript text itself is left alone.
        /// </summary>
        private void ResetResultTools()
        {
            _lastTranscriptionIds.Clear();
            _lastSegmentStarts.Clear();
            _lineStartMap = null;
            ClearHistoryContext();
            UpdateResultToolsState();
        }

        // Her bölümün sonucu alındığında çağrılır: kayıt kimliğini ve bölüm satırlarının
        // kayıttaki başlangıç zamanlarını toplar (düzeltmeyi ve zaman bağını kaydetmek için).
        private void RecordResultPart(int transcriptionId, double offsetSeconds)
        {
            // The id is recorded even when no segments come back, so saving and renaming still
            // know the record.
            _lastTranscriptionIds.Add(transcriptionId);
            // Segments come from the client's web transcription service for this id; null means
            // none are available.
            var segments = _apiClient.WebTranscription.GetTranscriptSegments(transcriptionId);
            if (segments == null)
            {
                return;
            }
            foreach (var item in segments)
            {
                // "s" is read only when it is numeric; a missing or non-numeric value marks the
                // segment as untimed.
                double s = item?["s"] != null && (item["s"].Type == JTokenType.Integer || item["s"].Type == JTokenType.Float)
                    ? item["s"].Value<double>()
                    : -1;
                // "s" is in milliseconds and shifted by the part offset: s = 1500 in a part
                // starting at 1,200 s gives 1,201.5 s.
                _lastSegmentStarts.Add(s >= 0 ? offsetSeconds + (s / 1000.0) : -1);
            }
        }

        // Döküm ekrana her yüklendiğinde çağrılır: zaman satırı haritası ve araç durumu.
        private void OnResultDisplayed()
        {
            // The map is rebuilt from the text as now shown, so after a rename, which changes
            // labels but not line count, lines still match their times.
            BuildLineStartMap();
            UpdateResultToolsState();
            if (_txtSearch != null && _txtSearch.TextLength > 0)
            {
                RunSearch(resetIndex: true);
            }
        }

        /// <summary>
        /// Enables search and shows the rename button only for a real result while idle; the rename
        /// button also needs at least one detected speaker label.
        /// </summary>
        private void UpdateResultToolsState()
        {
            if (_resultToolsPanel == null)
            {
                return;
            }
            bool hasResult = !_isProcessing && !string.IsNullOrWhiteSpace(txtTranscription.Text) && txtTranscription.ForeColor != Color.Red;
            // The label scan runs on every state change, on the full text.
            _btnRenameSpeakers.Visible = hasResult && GetSpeakerLabels(txtTranscription.Text).Count > 0;
            _txtSearch.Enabled = hasResult;
            _btnSearchPrev.Enabled = _btnSearchNext.Enabled = hasResult;
            UpdateServerSaveButton();
        }

        /// <summary>
        /// Recomputes all matches of the term in the transcript and updates the count label. A
        /// reset jumps to the first match and highlights it; otherwise the current position is kept
        /// if still valid and the selection is left where it is.
        /// </summary>
        private void RunSearch(bool resetIndex)
        {
            _searchMatches = new List<int>();
            string term = _txtSearch.Text;
            string text = txtTranscription.Text ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(term) && text.Length > 0)
            {
                int index = 0;
                // Case-insensitive in the current culture. The scan continues after each match, so
                // matches never overlap: "aa" in "aaaa" is found at 0 and 2.
                while ((index = text.IndexOf(term, index, StringComparison.CurrentCultureIgnoreCase)) >= 0)
                {
                    _searchMatches.Add(index);
                    // Advancing by at least one character keeps the loop finite for any term.
                    index += Math.Max(1, term.Length);
                }
            }

            // A position past the end of a shorter match list falls back to the first match, or -1
            // when there are none.
            if (resetIndex || _searchIndex >= _searchMatches.Count)
            {
                _searchIndex = _searchMatches.Count > 0 ? 0 : -1;
            }

            _lblSearchCount.Text = string.IsNullOrWhiteSpace(term)
                ? string.Empty
                : (_searchMatches.Count == 0 ? "Sonuç yok" : $"{_searchIndex + 1} / {_searchMatches.Count}");

            // Only resets move the selection, so edits in the transcript box do not make the caret
            // jump.
            if (resetIndex)
            {
                HighlightCurrentMatch(focusText: false);
            }
        }

        /// <summary>
        /// Steps through matches with wrap-around, searching first if the list is empty.
        /// </summary>
        private void MoveSearch(int direction)
        {
            if (_searchMatches.Count == 0)
            {
                RunSearch(resetIndex: true);
                if (_searchMatches.Count == 0)
                {
                    return;
                }
            }
            // Adding the count before the modulo keeps the index non-negative: with 3 matches,
            // index 0 and direction -1 give (0 − 1 + 3) % 3 = 2.
            _searchIndex = (_searchIndex + direction + _searchMatches.Count) % _searchMatches.Count;
            _lblSearchCount.Text = $"{_searchIndex + 1} / {_searchMatches.Count}";
            HighlightCurrentMatch(focusText: false);
        }

        /// <summary>
        /// Selects the current match and scrolls to it; with HideSelection off the highlight stays
        /// visible while focus is in the search box.
        /// </summary>
        private void HighlightCurrentMatch(bool focusText)
        {
            if (_searchIndex < 0 || _searchIndex >= _searchMatches.Count)
            {
                return;
            }
            int pos = _searchMatches[_searchIndex];
            // The selection length is the typed term's length.
            txtTranscription.Select(pos, _txtSearch.Text.Length);
            txtTranscription.ScrollToCaret();
            if (focusText)
            {
                txtTranscription.Focus();
            }
        }

        // Dökümdeki içerik satırlarını bölüm başlangıç zamanlarıyla eşler; boş satırlar ve
        // not satırları atlanır. Satır sayısı zaman sayısıyla uyuşmazsa harita kurulmaz.
        private void BuildLineStartMap()
        {
            // Cleared first, so a mismatch leaves no map rather than an outdated one.
            _lineStartMap = null;
            if (_lastSegmentStarts.Count == 0)
            {
                return;
            }
            // Splitting on both "\r\n" and "\n" gives the same line numbering that the
            // double-click handler uses.
            string[] lines = (txtTranscription.Text ?? string.Empty).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            var contentLineIndex = new List<int>();
            for (int i = 0; i < lines.Length; i++)
            {
                string trimmed = lines[i].Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith("[Not:", StringComparison.Ordinal))
                {
                    continue;
                }
                contentLineIndex.Add(i);
            }
            if (contentLineIndex.Count != _lastSegmentStarts.Count)
            {
                return; // içerik sayısı uyuşmuyorsa harita kurulmaz (yanlış zamana atlanmaz)
            }
            // Lines [ "[Not: …]", "", "Şahıs 1: a", "Şahıs 2: b" ] with segment starts [0.0, 4.2]
            // give the map [-1, -1, 0.0, 4.2].
            var map = Enumerable.Repeat(-1.0, lines.Length).ToList();
            for (int i = 0; i < contentLineIndex.Count; i++)
            {
                map[contentLineIndex[i]] = _lastSegmentStarts[i];
            }
            _lineStartMap = map;
        }

        /// <summary>
        /// Plays the local audio from the time of the double-clicked line. It tries the line time
        /// map first, then a leading [mm:ss] or [h:mm:ss] stamp on that line, and reports when
        /// neither gives a time. It does nothing when no audio is loaded.
        /// </summary>
        private void TxtTranscription_DoubleClick(object sender, EventArgs e)
        {
            if (!_audioPlayerService.HasFile)
            {
                return;
            }
            double seconds = -1;

            // Önce satır haritası kullanılır; yoksa satırdaki ilk [mm:ss] zaman etiketine bakılır.
            string raw = txtTranscription.Text ?? string.Empty;
            // Clamped so the line count never reads past the end of the text.
            int caret = Math.Min(txtTranscription.SelectionStart, raw.Length);
            int rawLine = 0;
            // Counting '\n' before the caret gives the line index; "\r\n" holds one '\n', so this
            // matches the split below.
            for (int i = 0; i < caret; i++)
            {
                if (raw[i] == '\n')
                {
                    rawLine++;
                }
            }
            string[] allLines = raw.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            // A map value of -1 means the line has no known time, which lets the timestamp
            // fallback below run.
            if (_lineStartMap != null && rawLine < _lineStartMap.Count)
            {
                seconds = _lineStartMap[rawLine];
            }
            // The pattern allows spaces after the opening bracket and an optional hours part, so
            // "[ 01:23" and "[1:02:03" both match.
            if (seconds < 0 && rawLine < allLines.Length)
            {
                var match = System.Text.RegularExpressions.Regex.Match(
                    allLines[rawLine].TrimStart(), @"^\[\s*(\d{1,2}:\d{2}(?::\d{2})?)");
                if (match.Success)
                {
                    // An unparseable stamp counts as unknown.
                    seconds = ExportService.ParseTimestampSeconds(match.Groups[1].Value) ?? -1;
                }
            }
            if (seconds < 0)
            {
                UpdateStatus("Bu satırın kayıttaki zamanı bilinmiyor (zaman etiketi veya gelişmiş döküm gerekir).", TextMuted);
                return;
            }

            // Seeks first and then starts playback only if it is not already running, so playback
            // that is running just jumps.
            _audioPlayerService.SeekToTime(TimeSpan.FromSeconds(seconds));
            if (!_audioPlayerService.IsPlaying)
            {
                _audioPlayerService.Play(); // yalnızca yerel oynatma; sunucu/kredi kullanılmaz
            }
            lblPlayerStatus.Text = _audioPlayerService.FormattedStatus;
            UpdateStatus("Kayıt " + TimeUtil.Format(TimeSpan.FromSeconds(seconds)) + " anından çalıyor.", PrimaryColor);
        }

        /// <summary>
        /// Matches a speaker line: an optional time bracket, then a label that starts with an
        /// uppercase letter and has up to four words, then optional "(?)" and "[çoklu]" marks and a
        /// colon. The lookahead requires whitespace after the colon without consuming it. "[00:12]
        /// Şahıs 1 (?): Evet" yields the label "Şahıs 1", while "Saat:12" does not match.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex LineLabelRegex =
            new System.Text.RegularExpressions.Regex(
                @"^(?<time>\[[\d:\s\-–]+\]\s*)?(?<label>\p{Lu}[\p{L}\d\.]*(?:\s+[\p{L}\d][\p{L}\d\.]*){0,3})(?<mark>(?:\s*\(\?\))?(?:\s*\[çoklu\])?)\s*:(?=\s)",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// Dökümdeki konuşmacı etiketlerini (Şahıs 1 / Hâkim / Hesap görevlisi gibi) ilk görülme
        /// sırasıyla ve en fazla 50 etiket olarak listeler.
        /// </summary>
        private static List<string> GetSpeakerLabels(string text)
        {
            // Keeps first-seen order for the dialog and counts how often each label starts a line.
            var labels = new List<string>();
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var raw in (text ?? string.Empty).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                // Lines are trimmed before matching, so indented speaker lines are recognised too.
                var m = LineLabelRegex.Match(raw.Trim());
                if (!m.Success)
                {
                    continue;
                }
                var label = m.Groups["label"].Value.Trim();
                counts.TryGetValue(label, out int c);
                counts[label] = c + 1;
                if (!labels.Contains(label))
                {
                    labels.Add(label);
                }
            }
            // Büyük harfle başlayıp iki noktayla biten her satır başı etiket gibi görünebildiği için
            // yalnızca tekrar eden ya da "Şahıs N" biçimindeki etiketler listelenir.
            return labels
                .Where(l => counts[l] >= 2 || System.Text.RegularExpressions.Regex.IsMatch(l, @"^Şahıs\s+\d+$"))
                .Take(50)
                .ToList();
        }

        /// <summary>
        /// Replaces only the label part of matching lines, keeping indentation, time bracket, marks
        /// and speech. Lines are split and joined on "\r\n", so those line endings are preserved.
        /// </summary>
        private static string ApplySpeakerRenames(string text, IDictionary<string, string> renames)
        {
            string[] lines = (text ?? string.Empty).Split(new[] { "\r\n" }, StringSplitOptions.None);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                string trimmed = line.TrimStart();
                // The leading whitespace length is kept so the rebuilt line has the same
                // indentation.
                int indent = line.Length - trimmed.Length;
                var m = LineLabelRegex.Match(trimmed);
                if (!m.Success)
                {
                    continue;
                }
                // The label group's index is relative to the trimmed line. For "  [00:05] Şahıs 1
                // (?): Evet" and Şahıs 1 → Ali, the two-space indent and the 8-character "[00:05]
                // " are kept, giving "  [00:05] Ali (?): Evet".
                var labelGroup = m.Groups["label"];
                string label = labelGroup.Value.Trim();
                // Lines whose label was not renamed stay exactly as they were.
                if (!renames.TryGetValue(label, out var newLabel))
                {
                    continue;
                }
                // Yalnızca etiketin kendisi değişir; konuşma içeriği ve "?"/"[çoklu]" işaretleri
                // aynen kalır.
                lines[i] = line.Substring(0, indent) + trimmed.Substring(0, labelGroup.Index) + newLabel + trimmed.Substring(labelGroup.Index + labelGroup.Length);
            }
            // Rejoined with the same separator used to split.
            return string.Join("\r\n", lines);
        }

        // Etiket listesi modal bir pencerede gösterilir.
        private async void ShowRenameSpeakersDialog()
        {
            // Read from the current text, so earlier renames and manual edits are reflected.
            var labels = GetSpeakerLabels(txtTranscription.Text);
            if (labels.Count == 0)
            {
                MessageBox.Show("Dökümde konuşmacı etiketi bulunamadı.", "Konuşmacıları adlandır", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var form = new Form())
            {
                form.Text = "Konuşmacıları adlandır";
                form.StartPosition = FormStartPosition.CenterParent;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.ShowInTaskbar = false;
                form.BackColor = Color.White;
                form.Font = new Font("Segoe UI", 9.5f);
                form.AutoScroll = true;

                var info = new Label
                {
                    Text = "Etiketlerin yerine yazılacak adları girin (boş bırakılanlar değişmez). Konuşma içeriği değişmez.",
                    Location = new Point(14, 12),
                    Size = new Size(430, 36),
                    ForeColor = TextMuted
                };
                form.Controls.Add(info);

                // Maps each original label to its input box; blank boxes are skipped later.
                var fields = new Dictionary<string, TextBox>();
                int y = 54;
                foreach (var labelKey in labels)
                {
                    var lbl = new Label
                    {
                        Text = labelKey,
                        Location = new Point(14, y + 4),
                        Size = new Size(170, 22),
                        Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                        ForeColor = TextDark,
                        AutoEllipsis = true
                    };
                    var txt = new TextBox
                    {
                        Location = new Point(190, y),
                        Size = new Size(254, 24),
                        MaxLength = 60
                    };
                    form.Controls.Add(lbl);
                    form.Controls.Add(txt);
                    fields[labelKey] = txt;
                    // Each row is 32 px below the previous one.
                    y += 32;
                }

                var apply = new Button
                {
                    Text = "Uygula",
                    DialogResult = DialogResult.OK,
                    Location = new Point(270, y + 10),
                    Size = new Size(84, 30),
                    BackColor = PrimaryColor,
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat
                };
                apply.FlatAppearance.BorderSize = 0;
                var cancel = new Button
                {
                    Text = "Vazgeç",
                    DialogResult = DialogResult.Cancel,
                    Location = new Point(360, y + 10),
                    Size = new Size(84, 30),
                    FlatStyle = FlatStyle.Flat
                };
                form.Controls.Add(apply);
                form.Controls.Add(cancel);
                form.AcceptButton = apply;
                form.CancelButton = cancel;
                // The height follows the rows but is capped at 560 px, with AutoScroll for the
                // rest: 3 labels give y = 54 + 3 × 32 = 150, so the height is 204.
                form.ClientSize = new Size(460, Math.Min(y + 54, 560));

                // Cancel or closing the window leaves the text untouched.
                if (form.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // Keys are compared ordinally, matching the exact label text found in the
                // transcript.
                var renames = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var kv in fields)
                {
                    // Control characters, colons and square brackets become spaces, so a new name
                    // cannot end the label early or look like a time stamp; whitespace is then
                    // collapsed: "Av.: Ali" becomes "Av. Ali".
                    string newName = System.Text.RegularExpressions.Regex.Replace((kv.Value.Text ?? string.Empty), @"[\x00-\x1F\x7F:\[\]]", " ");
                    newName = System.Text.RegularExpressions.Regex.Replace(newName, @"\s+", " ").Trim();
                    // Empty entries and names equal to the old label are dropped, so nothing is
                    // rewritten needlessly.
                    if (newName.Length > 0 && newName != kv.Key)
                    {
                        renames[kv.Key] = newName;
                    }
                }
                if (renames.Count == 0)
                {
                    return;
                }

                // The screen text changes first; OnResultDisplayed then rebuilds the line time map
                // and the search over the renamed text.
                txtTranscription.Text = ApplySpeakerRenames(txtTranscription.Text, renames);
                OnResultDisplayed();
                UpdateStatus("Konuşmacı adları güncellendi.", Color.Green);

                // A copy of the ids, so a result replaced during the awaits below does not change
                // which records are renamed.
                var savedIds = _lastTranscriptionIds.ToList();
                if (savedIds.Count == 1)
                {
                    // Tek kayıtlı sonuçta değişiklik "Düzeltmeleri web'e kaydet" düğmesiyle gönderilir.
                    UpdateServerSaveButton();
                    UpdateStatus("Konuşmacı adları güncellendi. Web'e aktarmak için Düzeltmeleri web'e kaydet düğmesine basın.", PrimaryColor);
                    return;
                }

                // Birden çok bölümlü sonuçta adlar her kayıt için sunucuda ayrı ayrı değiştirilir.
                int failed = 0;
                // Multi-part results are renamed on each record one after another; a reply without
                // success = true, or an exception, counts as a failure and the loop continues.
                foreach (var id in savedIds)
                {
                    try
                    {
                        var answer = await _apiClient.WebTranscription.RenameSpeakersAsync(id, renames);
                        if (answer["success"]?.Value<bool>() != true)
                        {
                            failed++;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Konuşmacı adları sunucuya kaydedilemedi: " + ex.Message);
                        failed++;
                    }
                }
                // The orange message appears only when at least one record could not be updated;
                // otherwise the earlier green message stays.
                if (failed > 0)
                {
                    UpdateStatus("Konuşmacı adları ekranda güncellendi; web geçmişindeki kayda yazılamadı.", Color.Orange);
                }
            }
        }
    }
}
