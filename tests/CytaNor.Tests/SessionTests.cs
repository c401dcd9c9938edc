using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using CytaNor.Services.Media;
using Newtonsoft.Json.Linq;

namespace CytaNor.Tests;

public class SessionTests
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private static readonly string AppData = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".TranscriptionAppBeta");
    private static readonly string SessionFile = Path.Combine(AppData, "session.json");
    private static readonly Type ProgramType = typeof(Form1).Assembly.GetType("CytaNor.Program");

    public SessionTests() { Ui.Answer = DialogResult.Yes; Ui.Dialogs.Clear(); }

    // J1: no session → login window, a saved one → main window; an expired one → login window; an unverified
    // account keeps no session; /nocheck is read.
    [Fact]
    public void StartOpensTheWindowTheSavedSessionCallsFor()
    {
        try
        {
            new ApiClient().ClearAuthInfo();
            Assert.Equal(("Form1", false), (StartProgram(), NoCheck));
            Fixtures.SignedIn();
            Assert.Equal(("TranscriptionForm", true), (StartProgram("/nocheck"), NoCheck));
            var session = JObject.Parse(File.ReadAllText(SessionFile));
            session["expires_at"] = DateTime.UtcNow.AddMinutes(-1);
            File.WriteAllText(SessionFile, session.ToString());
            Assert.Equal("Form1", StartProgram("/nocheck"));
            Fixtures.SignedIn("unverified@example.com");
            Assert.False(File.Exists(SessionFile));
            Assert.Equal("Form1", StartProgram("/nocheck"));
        }
        finally { NoCheck = false; }
    }

    // J2: empty fields → red, boxes marked; wrong password → the service's message; unverified → the
    // verification question; good account → main window, session saved.
    [Fact]
    public void SignInWithPassword()
    {
        new ApiClient().ClearAuthInfo();
        Ui.Run(() =>
        {
            var form = new Form1();
            form.Show();
            var status = Ui.Get<Label>(form, "lblStatus");
            var (email, password) = (Ui.Get<TextBox>(form, "txtEmail"), Ui.Get<TextBox>(form, "txtPassword"));
            Fire(form, "BtnLogin_Click");
            Assert.Equal(("Lütfen e-posta ve şifre alanlarını doldurun.", Color.Red), (status.Text, status.ForeColor));
            Assert.Equal((Color.MistyRose, Color.MistyRose), (email.BackColor, password.BackColor));

            Fire(form, "TxtEmail_Enter");
            Fire(form, "TxtPassword_Enter");
            void Login(string user, string pass)
            {
                (email.Text, password.Text) = (user, pass);
                Fire(form, "BtnLogin_Click");
                Assert.True(Ui.Until(() => !Ui.Get<bool>(form, "_loginInProgress"), 30));
            }
            Login("demo@example.com", "yanlis");
            Assert.Equal(("E-posta veya şifre hatalı.", Color.Red), (status.Text, status.ForeColor));
            Ui.Answer = DialogResult.No;
            Login("unverified@example.com", Fixtures.Password);
            Assert.StartsWith("E-posta adresiniz henüz doğrulanmamış.", Ui.Dialogs.Single());
            Assert.Equal("E-posta adresiniz doğrulanmamış!", status.Text);
            Assert.Null(Open<TranscriptionForm>());
            Login("demo@example.com", Fixtures.Password);
            Assert.True(Open<TranscriptionForm>() != null && !form.Visible);
            Assert.Equal("demo@example.com", SavedEmail());
        });
    }

    // J3: a second click cancels; the approval time running out is reported; the short code shown, approved
    // on the web page, signs in through the poll and opens the main window; "Beni Hatırla" unticked, no
    // session is kept on disk, not even after the balance is refreshed.
    [Fact]
    public void SignInThroughTheBrowser()
    {
        new ApiClient().ClearAuthInfo();
        Ui.Run(() =>
        {
            var form = new Form1();
            form.Show();
            var status = Ui.Get<Label>(form, "lblStatus");
            var button = Ui.Get<Button>(form, "btnGoogleLogin");
            void Click() => Fire(form, "BtnGoogleLogin_Click");
            Click();
            Assert.Equal("Beklemeyi İptal Et", button.Text);
            Click();
            Assert.True(Ui.Until(() => button.Text == "Google / Tarayıcı ile Giriş", 10));
            Assert.Equal("Tarayıcı ile giriş iptal edildi.", status.Text);
            Click();
            Ui.Get<CancellationTokenSource>(form, "_browserLoginCts").Cancel(); // as its 10 minutes running out does
            Assert.True(Ui.Until(() => status.Text == "Onay süresi doldu. Lütfen tekrar deneyin.", 10), status.Text);
            Assert.Equal(Color.Red, status.ForeColor);

            Ui.Get<CheckBox>(form, "chkRememberMe").Checked = false;
            File.Delete(SessionFile); // a late balance refresh of an earlier test's client may have saved one
            Click();
            string code = Regex.Match(status.Text, @"Doğrulama kodu: ([A-Z0-9]{4}-[A-Z0-9]{4})$").Groups[1].Value;
            var approval = Http.PostAsync(Config.WebBaseUrl + "/desktop_login.php", new FormUrlEncodedContent(
                new Dictionary<string, string> { ["code"] = code, ["email"] = "demo@example.com", ["password"] = Fixtures.Password })).Result;
            Assert.Equal(HttpStatusCode.OK, approval.StatusCode);
            Assert.True(Ui.Until(() => Open<TranscriptionForm>() != null, 15), status.Text);
            var header = Ui.Get<Button>(Open<TranscriptionForm>(), "btnDropDown");
            Assert.True(Ui.Until(() => header.Text != "Kalan Kredi: 0.0 ▾", 15) && header.Text.StartsWith("Kalan Kredi: "), header.Text);
            Assert.Null(SavedEmail());
        });
    }

    // J4: a newer version → UpdateForm over the login window (Shown) and the main window (Load), none with
    // /nocheck; "Şimdi Güncelle" downloads with progress and keeps the file with the announced SHA-256.
    [Fact]
    public void NewerVersionShowsUpdateFormAndDownloadsVerifiedFile()
    {
        const string api = "http://127.0.0.1:5090/api";
        var portal = StartPortal("1.1.0");
        var (owners, progress, result, later) = (new List<string>(), new List<string>(), "", false);
        try
        {
            var announced = new ApiClient(api).GetVersionInfo().Result;
            Assert.True(announced.IsNewer());
            new ApiClient().ClearAuthInfo();
            Environment.SetEnvironmentVariable("API_SERVER_URL", api); // Form1's client
            Ui.OnDialog = dialog =>
            {
                if (dialog is not UpdateForm update) return;
                owners.Add(update.Owner.GetType().Name);
                if (update.Owner is Form1)
                {
                    later = Ui.Get<Button>(update, "_btnLater").Visible;
                    var (label, start) = (Ui.Get<Label>(update, "_lblStatus"), Ui.Get<Button>(update, "_btnUpdate"));
                    label.TextChanged += (s, e) => { if (label.Text.Contains("%")) progress.Add(label.Text); };
                    start.PerformClick();
                    Ui.Until(() => start.Enabled, 30);
                    result = label.Text;
                }
                update.Close();
            };
            Ui.Run(() =>
            {
                NoCheck = true;
                new Form1().Show();
                new TranscriptionForm(new ApiClient(api)).Show();
                Ui.Wait(2.5);
                Assert.Empty(owners);
                NoCheck = false;
                new Form1().Show();
                Assert.True(Ui.Until(() => owners.Count == 1, 20));
                new TranscriptionForm(new ApiClient(api)).Show();
                Assert.True(Ui.Until(() => owners.Count == 2, 20));
            });
            Assert.Equal(new[] { "Form1", "TranscriptionForm" }, owners);
            Assert.True(later && progress.Count > 0);
            string file = Regex.Match(result, @"İndirilen dosya: (.+)$").Groups[1].Value;
            Assert.True(File.Exists(file), result);
            Assert.Equal(announced.Sha256.ToUpperInvariant(), BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(file))).Replace("-", ""));
        }
        finally
        {
            Ui.OnDialog = null;
            NoCheck = false;
            Environment.SetEnvironmentVariable("API_SERVER_URL", null);
            portal.Kill();
        }
    }

    // J4: the same or an unreadable version is not newer; a mandatory update offers no "later" and closing
    // it ends the program; a wrong SHA-256, plain http and another host are refused and leave no file.
    [Fact]
    public void UpdateRulesRefuseWhatCannotBeTrusted()
    {
        var client = new ApiClient();
        var info = client.GetVersionInfo().Result;
        Assert.Equal(VersionInfo.CurrentVersion, info.Version);
        Assert.False(info.IsNewer() || new VersionInfo { Version = "yeni sürüm" }.IsNewer());
        Assert.True(new VersionInfo { Version = "99.0" }.IsNewer());

        string target = Path.Combine(Path.GetTempPath(), "cytanor-update-test", "setup.exe");
        var refused = new[]
        {
            client.DownloadUpdate(info.DownloadUrl, target, expectedSha256: new string('0', 64)).Result,
            client.DownloadUpdate(info.DownloadUrl.Replace("https:", "http:"), target, expectedSha256: info.Sha256).Result,
            client.DownloadUpdate(info.DownloadUrl.Replace("localhost", "127.0.0.1"), target, expectedSha256: info.Sha256).Result,
        };
        Assert.All(refused, r => Assert.False(r.success));
        Assert.Contains("SHA-256", refused[0].errorMessage);
        Assert.Contains("HTTPS", refused[1].errorMessage);
        Assert.Contains("güvenilir alan adında değil", refused[2].errorMessage);
        Assert.False(File.Exists(target));

        info.IsMandatory = true;
        Ui.Run(() =>
        {
            var program = new Form();
            program.Show();
            var update = new UpdateForm(client, info, program);
            update.Show();
            Assert.False(Ui.Get<Button>(update, "_btnLater").Visible);
            Assert.Null(update.CancelButton);
            update.Close(); // without updating: the program ends
            Assert.True(Ui.Until(() => program.IsDisposed, 10));
        });
    }

    // J5: the header shows the service's balance, the menu starts with the e-mail, a 15-minute timer
    // refreshes it; with the service down the header keeps the cached balance; signed out it says unknown.
    [Fact]
    public void CreditBalanceInHeaderAndMenu()
    {
        var client = Fixtures.SignedIn("low@example.com");
        var ask = new HttpRequestMessage(HttpMethod.Get, Config.ApiBaseUrl + "/get_user_credit.php");
        ask.Headers.Authorization = new("Bearer", client.Auth.Token);
        double credit = (double)JObject.Parse(Http.SendAsync(ask).Result.Content.ReadAsStringAsync().Result)["data"]["credit_minutes"];
        Ui.Run(() =>
        {
            var form = new TranscriptionForm(client);
            form.Show();
            var header = Ui.Get<Button>(form, "btnDropDown");
            Assert.True(Ui.Until(() => header.Text == $"Kalan Kredi: {credit:F1} ▾", 15), header.Text);
            Assert.Equal("low@example.com", Ui.Get<ContextMenuStrip>(form, "contextMenuStrip1").Items[0].Text);
            var timer = Ui.Get<System.Windows.Forms.Timer>(form, "_creditUpdateTimer");
            Assert.True(timer.Enabled && timer.Interval == 15 * 60 * 1000);

            var down = new ApiClient("http://127.0.0.1:9/api"); // same saved session
            foreach (var expected in new[] { $"Kalan Kredi: {credit:F1} ▾", "Kredi bilgisi alınamadı ▾" })
            {
                var other = new TranscriptionForm(down);
                other.Show();
                header = Ui.Get<Button>(other, "btnDropDown");
                Assert.True(Ui.Until(() => header.Text == expected, 15), header.Text);
                down.ClearAuthInfo();
            }
        });
    }

    // J18: each menu entry hands its page's auto-login link to the browser (which Mono cannot open, so it
    // says so); signed out, the message names the page asked for; the link leads to that page signed in.
    [Fact]
    public void MenuPagesOpenSignedInThroughAutoLogin()
    {
        var pages = new (string Item, string Page)[]  // the item's text is also the page's title
            { ("Kontrol Paneli", ""), ("Kredi Satın Al", "pricing.php"), ("Kredi Kullanım Geçmişi", "credits.php"), ("Destek", "support.php") };
        var client = Fixtures.SignedIn();
        Ui.Run(() =>
        {
            var form = new TranscriptionForm(client);
            var menu = Ui.Get<ContextMenuStrip>(form, "contextMenuStrip1");
            List<string> Click()
            {
                Ui.Dialogs.Clear();
                foreach (var p in pages) menu.Items.Cast<ToolStripItem>().First(i => i.Text == p.Item).PerformClick();
                return Ui.Dialogs.Select(d => d.StartsWith("Sayfa açılırken hata oluştu") ? "browser" : d).ToList();
            }
            form.Show();
            Assert.Equal(pages.Select(p => "browser"), Click());
            client.ClearAuthInfo(); // no link can be made: the fallback (purchase) or a message naming the page
            Assert.Equal(pages.Select(p => p.Page == "pricing.php" ? "browser" : $"{p.Page} sayfasına erişim sağlanamadı."), Click());
        });

        var fresh = Fixtures.SignedIn();
        foreach (var p in pages)
        {
            using var browser = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
            var response = browser.GetAsync(fresh.GetAutoLoginUrl(p.Page)).Result;
            string html = response.Content.ReadAsStringAsync().Result;
            Assert.Equal("/" + p.Page, response.RequestMessage.RequestUri.AbsolutePath);
            Assert.Contains($"<title>{p.Item} · Ses Döküm Pro</title>", html);
            Assert.Contains("demo@example.com · Kredi:", html);
        }
    }

    // J19: logout asks; "No" keeps the session; "Yes" removes it and shows the login window again.
    [Fact]
    public void LogOutRemovesSessionAndReturnsToLogin()
    {
        Fixtures.SignedIn();
        Ui.Run(() =>
        {
            var login = new Form1();
            login.Show(); // the saved session goes straight on to the main window; the login window stays hidden
            Assert.True(Ui.Until(() => Open<TranscriptionForm>() != null, 10));
            var main = Open<TranscriptionForm>()!;
            Assert.False(login.Visible);
            Ui.Answer = DialogResult.No;
            Fire(main, "MenuItemCikisYap_Click");
            Assert.True(main.Visible && File.Exists(SessionFile));
            Ui.Answer = DialogResult.Yes;
            Fire(main, "MenuItemCikisYap_Click");
            Assert.True(Ui.Until(() => login.Visible, 10));
            Assert.Equal(Enumerable.Repeat("Oturumunuzu kapatmak istediğinizden emin misiniz?", 2), Ui.Dialogs);
            Assert.True(main.IsLoggedOut && !main.Visible && !File.Exists(SessionFile));
            Assert.Null(SavedEmail());
            Assert.Equal("Lütfen giriş yapın", Ui.Get<Label>(login, "lblStatus").Text);
        });
    }

    // J20: closing asks (another text during a run); "Yes" saves size and position for the next start and
    // removes the extracted audio.
    [Fact]
    public void CloseAsksThenRestoresPlacementAndRemovesTempFiles()
    {
        var client = Fixtures.SignedIn();
        var bounds = new Rectangle(40, 30, 800, 790);
        File.Delete(Path.Combine(AppData, "window.json"));
        string audio = AudioProcessingService.CreateExtractedAudioTempPath("kayit.mp4");
        File.WriteAllText(audio, "audio");
        Ui.Run(() =>
        {
            var form = new TranscriptionForm(client);
            form.Show();
            Ui.Answer = DialogResult.No;
            form.Close();
            Ui.Set(form, "_isProcessing", true);
            form.Close();
            Assert.True(form.Visible);
            Assert.Equal("Uygulamadan çıkmak istediğinize emin misiniz?", Ui.Dialogs[0]);
            Assert.StartsWith("Döküm devam ediyor.", Ui.Dialogs[1]);

            Ui.Set(form, "_isProcessing", false);
            Ui.Set(form, "_extractedAudioPath", audio);
            form.Bounds = bounds;
            Ui.Answer = DialogResult.Yes;
            form.Close();
            Assert.True(!form.Visible && Ui.Dialogs.Count == 3);
            Assert.False(File.Exists(audio) || Directory.Exists(Path.GetDirectoryName(audio)));
            var next = new TranscriptionForm(client);
            next.Show();
            Assert.Equal(bounds, next.Bounds);
        });
    }

    private static bool NoCheck
    {
        get => (bool)ProgramType.GetProperty("DisableVersionCheck").GetValue(null);
        set => ProgramType.GetProperty("DisableVersionCheck").SetValue(null, value);
    }

    private static void Fire(Form form, string handler) => Ui.Call(form, handler, null, EventArgs.Empty);

    private static T? Open<T>() where T : Form => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);

    private static string? SavedEmail()
    {
        var client = new ApiClient();
        return client.CheckToken().IsValid ? client.GetUserEmail() : null;
    }

    // Runs Program.Main; returns the window it opened, after closing it.
    private static string? StartProgram(params string[] args)
    {
        string? opened = null;
        Ui.Run(() =>
        {
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                if (((Form?)Open<TranscriptionForm>() ?? Open<Form1>()) is not { } form) return;
                timer.Stop();
                opened = form.GetType().Name;
                form.Close();
            };
            timer.Start();
            ProgramType.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
            timer.Dispose();
            // Mono keeps a disposed named mutex while its owner thread lives; free it for the next start.
            if (Mutex.TryOpenExisting("CytaNor_SingleInstance_AppMutex", out var mutex))
                using (mutex) mutex.ReleaseMutex();
        });
        return opened;
    }

    // A second stand-in on 5090 (HTTPS 5453) announcing the given version.
    private static Process StartPortal(string version)
    {
        string root = new Uri(typeof(SessionTests).Assembly.CodeBase).LocalPath; // not the shadow copy
        while (!File.Exists(Path.Combine(root, "CytaNor.sln"))) root = Path.GetDirectoryName(root)!;
        var process = Process.Start(new ProcessStartInfo("dotnet", "stubs/PortalServer/bin/Debug/net10.0/PortalServer.dll " +
            $"--urls http://127.0.0.1:5090 --PORTAL_HTTPS_PORT=5453 --PORTAL_UPDATE_VERSION={version}")
        { WorkingDirectory = root, UseShellExecute = false, RedirectStandardOutput = true })!;
        process.BeginOutputReadLine();
        for (int i = 0; i < 120; i++)
        {
            try { if (Http.GetAsync("http://127.0.0.1:5090/api/check_version.php").Result.IsSuccessStatusCode) return process; }
            catch (AggregateException) { Thread.Sleep(250); }
        }
        process.Kill();
        throw new Exception("The second stand-in did not answer.");
    }
}
