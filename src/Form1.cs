/*
 * Runs the login window: once shown, it checks the stored session and either opens
 * TranscriptionForm directly or resets the inputs to their placeholder state. A password login
 * calls ApiClient.Login, while a browser login creates a request, opens its URL and polls
 * PollBrowserLogin every 2.5 seconds until a final status, a user cancel or a 10-minute timeout.
 * Both flows share the _loginInProgress guard, and a non-null _browserLoginCts marks a browser
 * wait as active. Grey text colour marks a box as holding placeholder text. When the main form
 * closes, a logout brings this form back and re-checks the session, while any other close exits
 * the application.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace CytaNor
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Created once from the API_SERVER_URL environment variable; its Auth object carries
        /// RememberSession and the browser-login calls used by both flows.
        /// </summary>
        private readonly ApiClient _apiClient;
        /// <summary>
        /// True while either login flow runs; both click handlers return early while it is set.
        /// </summary>
        private bool _loginInProgress = false;
        /// <summary>
        /// Holds the last result of GetVersionInfo and is null when the server returned none.
        /// </summary>
        private VersionInfo _latestVersion;
        /// <summary>
        /// Non-null only during a browser-login wait; the browser button uses this to decide
        /// between starting and cancelling, and FormClosing cancels through it.
        /// </summary>
        private CancellationTokenSource _browserLoginCts;
        /// <summary>
        /// Tells a user cancel apart from the 10-minute timeout, because both arrive as
        /// OperationCanceledException.
        /// </summary>
        private bool _browserLoginCancelledByUser;
        
        // Web sitesindeki modern renk paleti
        private static readonly Color PrimaryColor = Color.FromArgb(37, 99, 235); // #2563eb
        private static readonly Color PrimaryHover = Color.FromArgb(29, 78, 216); // primary-dark
        private static readonly Color PrimaryLight = Color.FromArgb(191, 219, 254); // blue-200
        private static readonly Color TextDark = Color.FromArgb(30, 41, 59); // slate-800
        /// <summary>
        /// Also serves as a marker: a box whose ForeColor equals this colour is treated as showing
        /// placeholder text, and BtnLogin_Click reads it as empty.
        /// </summary>
        private static readonly Color TextGray = Color.FromArgb(100, 116, 139); // slate-500
        
        /// <summary>
        /// Restores the button caption once a browser login ends, because during the wait the
        /// caption offers cancelling instead.
        /// </summary>
        private const string GOOGLE_LOGIN_TEXT = "Google / Tarayıcı ile Giriş";
        private const string EMAIL_PLACEHOLDER = "E-posta adresiniz";
        /// <summary>
        /// Enter handlers clear a box only when its text matches the placeholder and is grey, so a
        /// user who typed this same text in dark colour keeps it.
        /// </summary>
        private const string PASSWORD_PLACEHOLDER = "Şifreniz";

        public Form1()
        {
            InitializeComponent();
            string apiServerUrl = Environment.GetEnvironmentVariable("API_SERVER_URL");
            _apiClient = new ApiClient(apiServerUrl);

            this.Text = "Ses Döküm Pro v" + VersionInfo.CurrentVersion;
            
            ShowStatus("Lütfen giriş yapın", PrimaryColor);
            
            // Hover animasyonları ekle
            btnLogin.MouseEnter += (s, e) => btnLogin.BackColor = PrimaryHover;
            btnLogin.MouseLeave += (s, e) => btnLogin.BackColor = PrimaryColor;

            btnRegister.MouseEnter += (s, e) => btnRegister.BackColor = Color.FromArgb(239, 246, 255);
            btnRegister.MouseLeave += (s, e) => btnRegister.BackColor = Color.White;

            btnGoogleLogin.MouseEnter += (s, e) => btnGoogleLogin.BackColor = Color.FromArgb(241, 245, 249);
            btnGoogleLogin.MouseLeave += (s, e) => btnGoogleLogin.BackColor = Color.White;

            // Cancelling here ends a running browser-login loop, so its finally block still
            // releases the token source and the guard flag.
            this.FormClosing += (s, e) => _browserLoginCts?.Cancel();
            this.Shown += Form1_Shown;
        }

        /// <summary>
        /// Paints the header as a horizontal gradient from PrimaryColor to a lighter blue, then
        /// draws a one-pixel line on the bottom row (y = Height - 1); the header labels have
        /// transparent backgrounds, so the gradient shows through them.
        /// </summary>
        private void PnlHeaderGradient_Paint(object sender, PaintEventArgs e)
        {
            if (!(sender is Panel panel)) return;
            
            // Web sitesindeki gradient efektiyle uyumlu bir header
            using (LinearGradientBrush brush = new LinearGradientBrush(
                panel.ClientRectangle,
                PrimaryColor,
                Color.FromArgb(59, 130, 246), // blue-500
                LinearGradientMode.Horizontal))
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                e.Graphics.FillRectangle(brush, panel.ClientRectangle);
            }
            
            // Alt kenara hafif gölge efekti
            using (Pen shadowPen = new Pen(Color.FromArgb(40, 0, 0, 0), 1))
            {
                // An alpha of 40 out of 255 keeps the dark line faint over the gradient.
                e.Graphics.DrawLine(shadowPen, 0, panel.Height - 1, panel.Width, panel.Height - 1);
            }
        }

        private async void Form1_Shown(object sender, EventArgs e)
        {
            // Form gösterilince önceki oturumu kontrol et; gösterilmeden önce yapılan Hide, formun
            // gösterilmesiyle geri alınırdı. Ana ekrana geçildiyse güncellemeyi o denetler.
            CheckPreviousSession();
            // Visible is false when CheckPreviousSession already hid this form and opened the main
            // screen, so no update check runs from here in that case.
            if (!Program.DisableVersionCheck && this.Visible)
            {
                await CheckForUpdates(false);
            }
        }

        /// <summary>
        /// Shows UpdateForm modally only when the server version IsNewer. The flag controls both
        /// the up-to-date box and the error box, so the startup call with false reports failures
        /// only to the console.
        /// </summary>
        private async System.Threading.Tasks.Task CheckForUpdates(bool showNoUpdateMessage = true)
        {
            try
            {
                _latestVersion = await _apiClient.GetVersionInfo();
                if (_latestVersion != null && _latestVersion.IsNewer())
                {
                    using (var updateForm = new UpdateForm(_apiClient, _latestVersion, this))
                    {
                        // For a mandatory update the login form stays disabled while the dialog is
                        // open and is re-enabled after ShowDialog returns.
                        if (_latestVersion.IsMandatory)
                        {
                            this.Enabled = false;
                        }

                        updateForm.ShowDialog();

                        if (_latestVersion.IsMandatory)
                        {
                            this.Enabled = true;
                        }
                    }
                }
                else if (showNoUpdateMessage)
                {
                    MessageBox.Show("En son sürümü kullanıyorsunuz.", "Güncelleme Kontrolü",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // Güncelleme kontrolü başarısız olsa bile uygulamanın devam etmesi gerekiyor
                Console.WriteLine("Güncelleme kontrolü hatası: " + ex.Message);
                if (showNoUpdateMessage)
                {
                    MessageBox.Show("Güncelleme kontrolü sırasında bir hata oluştu.", "Hata",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
        
        /// <summary>
        /// Runs on first show and again after a logout. Only the validity flag is used here,
        /// because StartTranscriptionForm calls CheckToken again and checks verification itself.
        /// </summary>
        private void CheckPreviousSession()
        {
            try
            {
                // Önceki oturum bilgisini kontrol et
                var (isValid, _) = _apiClient.CheckToken();
                if (isValid)
                {
                    // Geçerli bir oturum varsa otomatik giriş yap
                    chkRememberMe.Checked = true;
                    ShowStatus("Önceki oturum bilginizle giriş yapılıyor...", PrimaryColor);
                    
                    // Main ekranına yönlendir
                    StartTranscriptionForm();
                }
                else
                {
                    // Geçersiz oturum varsa giriş alanlarını temizle
                    ResetInputFields();
                    ShowStatus("Lütfen giriş yapın", PrimaryColor);
                }
            }
            catch (Exception ex)
            {
                ShowStatus("Oturum kontrolü hatası: " + ex.Message, Color.Red);
            }
        }
        
        /// <summary>
        /// Returns both boxes to placeholder state: grey text, unmasked password and cleared error
        /// backgrounds.
        /// </summary>
        private void ResetInputFields()
        {
            // Email input reset
            txtEmail.Text = EMAIL_PLACEHOLDER;
            txtEmail.ForeColor = TextGray;

            // Password input reset
            txtPassword.Text = PASSWORD_PLACEHOLDER;
            txtPassword.ForeColor = TextGray;
            // The mask stays off so the password placeholder can be read instead of showing as
            // dots.
            txtPassword.PasswordChar = '\0'; // HİÇBİRİ maskeleme
            
            ClearInputErrors();
        }

        private void TxtEmail_Enter(object sender, EventArgs e)
        {
            if (txtEmail.Text == EMAIL_PLACEHOLDER && txtEmail.ForeColor == TextGray)
            {
                txtEmail.Text = string.Empty;
                txtEmail.ForeColor = TextDark;
            }
        }

        private void TxtEmail_Leave(object sender, EventArgs e)
        {
            // Whitespace-only input counts as empty, so a box left holding "   " gets the
            // placeholder back.
            if (string.IsNullOrWhiteSpace(txtEmail.Text))
            {
                txtEmail.Text = EMAIL_PLACEHOLDER;
                txtEmail.ForeColor = TextGray;
            }
        }

        private void TxtPassword_Enter(object sender, EventArgs e)
        {
            if (txtPassword.Text == PASSWORD_PLACEHOLDER && txtPassword.ForeColor == TextGray)
            {
                txtPassword.Text = string.Empty;
                txtPassword.ForeColor = TextDark;
                // Masking starts only when real typing begins, after the placeholder is removed.
                txtPassword.PasswordChar = '●'; // Blind karakteri
            }
        }

        private void TxtPassword_Leave(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtPassword.Text))
            {
                // The mask is removed before the placeholder is written so that the placeholder
                // appears as text.
                txtPassword.PasswordChar = '\0'; // Placeholderda blind kaldır
                txtPassword.Text = PASSWORD_PLACEHOLDER;
                txtPassword.ForeColor = TextGray;
            }
        }

        private async void BtnLogin_Click(object sender, EventArgs e)
        {
            if (_loginInProgress) return;

            // Grey boxes count as empty. The email is trimmed but the password is not, so spaces
            // around a password are sent as typed.
            string email = txtEmail.ForeColor == TextGray ? string.Empty : txtEmail.Text.Trim();
            string password = txtPassword.ForeColor == TextGray ? string.Empty : txtPassword.Text;
            
            // Gelişmiş validasyon
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            {
                // Every empty box gets a MistyRose background; any later text change clears it
                // through ClearInputErrors.
                ShowStatus("Lütfen e-posta ve şifre alanlarını doldurun.", Color.Red);
                if (string.IsNullOrWhiteSpace(email))
                    txtEmail.BackColor = Color.MistyRose;
                if (string.IsNullOrWhiteSpace(password))
                    txtPassword.BackColor = Color.MistyRose;
                return;
            }
            
            // Tüm alanlar dolu ise hata renklerini temizle
            ClearInputErrors();
            
            // Giriş başlıyor - UI güncelle
            ShowStatus("Giriş yapılıyor...", PrimaryColor);
            _loginInProgress = true;
            btnLogin.Enabled = false;
            // The checkbox state is copied before Login is awaited, so the choice made at click
            // time applies to this login.
            _apiClient.Auth.RememberSession = chkRememberMe.Checked;

            try
            {
                var result = await _apiClient.Login(email, password);
                if (result.success)
                {
                    // An unverified account stays on this form with the button enabled again; the
                    // finally block still clears the guard.
                    if (!result.isVerified)
                    {
                        ShowStatus("E-posta adresiniz doğrulanmamış!", Color.Red);
                        PromptEmailVerification();
                        btnLogin.Enabled = true;
                        return;
                    }

                    ShowStatus("Giriş başarılı!", Color.Green);
                    // StartTranscriptionForm re-enables btnLogin itself, including when it fails.
                    StartTranscriptionForm();
                }
                else
                {
                    ShowStatus(result.message ?? "Giriş başarısız.", Color.Red);
                    btnLogin.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                ShowStatus("Giriş hatası: " + ex.Message, Color.Red);
                btnLogin.Enabled = true;
            }
            finally
            {
                // Runs on every path, including the early return for an unverified account, so the
                // guard never stays set.
                _loginInProgress = false;
            }
        }

        private async void BtnGoogleLogin_Click(object sender, EventArgs e)
        {
            // A second click during the wait marks the cancel as the user's and cancels it; the
            // running call's await then throws OperationCanceledException and its finally block
            // cleans up.
            if (_browserLoginCts != null)
            {
                _browserLoginCancelledByUser = true;
                _browserLoginCts.Cancel();
                return;
            }

            if (_loginInProgress) return;

            var request = _apiClient.Auth.CreateBrowserLoginRequest();
            _apiClient.Auth.RememberSession = chkRememberMe.Checked;
            _loginInProgress = true;
            _browserLoginCancelledByUser = false;
            // The token cancels itself after 10 minutes; with the user flag still false, that case
            // is reported as an expired wait.
            _browserLoginCts = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            var cancellationToken = _browserLoginCts.Token;
            // Becomes true only on approval, so finally does not re-enable btnLogin after the main
            // form opens.
            bool keepFormDisabled = false;

            btnLogin.Enabled = false;
            btnGoogleLogin.Text = "Beklemeyi İptal Et";
            ClearInputErrors();
            // The short code is shown so the user can match it against the page opened in the
            // browser.
            ShowStatus("Tarayıcıda açılan sayfada girişi onaylayın.\nDoğrulama kodu: " + request.ShortCode, PrimaryColor);
            OpenBrowserUrl(request.Url);

            try
            {
                while (true)
                {
                    // Each poll waits 2.5 seconds first, so the first request goes out about 2.5 s
                    // after the browser opens; both the delay and the poll observe the token.
                    await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(2.5), cancellationToken);
                    var poll = await _apiClient.Auth.PollBrowserLogin(request, cancellationToken);

                    // "approved" ends with success, while "expired", "invalid" and "used" end with
                    // an error. Any other status, for example a pending one, leads to another 2.5
                    // s wait until the token cancels.
                    if (poll.Status == "approved")
                    {
                        if (!poll.IsVerified)
                        {
                            ShowStatus("E-posta adresiniz doğrulanmamış!", Color.Red);
                            PromptEmailVerification();
                            // Returning inside try still runs finally, which restores the caption
                            // and re-enables btnLogin.
                            return;
                        }

                        ShowStatus("Giriş başarılı!", Color.Green);
                        keepFormDisabled = true;
                        StartTranscriptionForm();
                        return;
                    }

                    if (poll.Status == "expired" || poll.Status == "invalid" || poll.Status == "used")
                    {
                        ShowStatus(poll.Message ?? "Giriş tamamlanamadı. Lütfen tekrar deneyin.", Color.Red);
                        return;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // A user cancel gets a neutral message in the primary colour. The timeout, or a
                // cancel from closing the form, gets the red expiry message.
                ShowStatus(_browserLoginCancelledByUser ? "Tarayıcı ile giriş iptal edildi." : "Onay süresi doldu. Lütfen tekrar deneyin.", _browserLoginCancelledByUser ? PrimaryColor : Color.Red);
            }
            catch (Exception ex)
            {
                ShowStatus("Giriş hatası: " + ex.Message, Color.Red);
            }
            finally
            {
                // Clearing the field lets the next click start a new flow instead of cancelling.
                _browserLoginCts?.Dispose();
                _browserLoginCts = null;
                _loginInProgress = false;

                // Closing the form cancels the wait, so this code can run after the form is
                // disposed; control updates are skipped in that case.
                if (!this.IsDisposed)
                {
                    btnGoogleLogin.Text = GOOGLE_LOGIN_TEXT;
                    if (!keepFormDisabled)
                        btnLogin.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Yes opens the resend-verification page under Config.WebBaseUrl in the browser, and No
        /// leaves everything as it is.
        /// </summary>
        private void PromptEmailVerification()
        {
            var result = MessageBox.Show(
                "E-posta adresiniz henüz doğrulanmamış. Doğrulama sayfasına yönlendirilmek ister misiniz?",
                "E-posta Doğrulama Gerekli",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            if (result == DialogResult.Yes)
            {
                OpenBrowserUrl(Config.WebBaseUrl + "/resend-verification.php");
            }
        }
        
        /// <summary>
        /// Re-reads the token and checks only isVerified before opening the main form. The main
        /// form opens modeless while this form is hidden, and its close decides between returning
        /// here and exiting.
        /// </summary>
        private void StartTranscriptionForm()
        {
            try
            {
                var (isValid, isVerified) = _apiClient.CheckToken();
                if (!isVerified)
                {
                    ShowStatus("E-posta adresiniz doğrulanmamış!", Color.Red);
                    PromptEmailVerification();
                    btnLogin.Enabled = true;
                    return;
                }

                var mainForm = new TranscriptionForm(_apiClient);
                // The handler is attached before Show, so it covers every way the main form can
                // close.
                mainForm.FormClosed += (s, args) => 
                {
                    if (s is TranscriptionForm form && form.IsLoggedOut)
                    {
                        // Çıkış yapıldı, login ekranına dön
                        this.Show();
                        // If the token still reports valid, this opens a new main form straight
                        // away.
                        CheckPreviousSession();
                    }
                    else
                    {
                        // Normal kapanış, uygulamayı kapat
                        Application.Exit();
                    }
                };
                // Hide rather than Close keeps this form alive so it can be shown again after a
                // logout.
                this.Hide();
                mainForm.Show();
                // Ana ekran açıldıktan sonra login butonunu tekrar aktif et (geri dönüldüğünde)
                btnLogin.Enabled = true;
            }
            catch (Exception ex)
            {
                ShowStatus("Form açılırken hata: " + ex.Message, Color.Red);
                btnLogin.Enabled = true;
            }
        }

        private void ShowStatus(string message, Color color)
        {
            lblStatus.Text = message;
            lblStatus.ForeColor = color;
        }
        
        /// <summary>
        /// Every text change calls this, including the placeholder swaps in the Enter and Leave
        /// handlers, so red marking disappears as soon as a box is entered or edited.
        /// </summary>
        private void ClearInputErrors()
        {
            txtEmail.BackColor = SystemColors.Window;
            txtPassword.BackColor = SystemColors.Window;
        }
        
        private void TxtEmail_TextChanged(object sender, EventArgs e)
        {
            ClearInputErrors();
        }
        
        private void TxtPassword_TextChanged(object sender, EventArgs e)
        {
            ClearInputErrors();
        }
        
        /// <summary>
        /// The register button and the title label both open the site base URL.
        /// </summary>
        private void BtnRegister_Click(object sender, EventArgs e)
        {
            OpenBrowserUrl(Config.WebBaseUrl);
        }
        
        private void LblTitle_Click(object sender, EventArgs e)
        {
            OpenBrowserUrl(Config.WebBaseUrl);
        }

        private void LblTitle_MouseEnter(object sender, EventArgs e)
        {
            lblTitle.ForeColor = Color.FromArgb(219, 234, 254); // Slightly lighter blue
        }

        private void LblTitle_MouseLeave(object sender, EventArgs e)
        {
            lblTitle.ForeColor = Color.White;
        }
        
        /// <summary>
        /// UseShellExecute hands the URL to the operating system's default handler. Failures are
        /// shown in a message box instead of being thrown, so a browser login keeps polling even
        /// when no browser opened.
        /// </summary>
        private void OpenBrowserUrl(string url)
        {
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
                MessageBox.Show("Web sayfası açılırken hata oluştu: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
