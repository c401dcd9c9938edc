// PortalServer — stand-in for the transcription web service that the CytaNor desktop client
// ("Ses Döküm Pro") talks to, for machines without that host. It serves the calls the client makes:
//   {api}  = /api   : login.php, browser_login_poll.php, get_api_key.php, get_user_credit.php,
//                     check_version.php, transcribe/history, transcribe/{id}
//   {web}/ajax      : upload_audio_desktop.php, start_transcription_desktop.php,
//                     check_transcription_desktop.php, save_edited_transcription_desktop.php,
//                     rename_speakers_desktop.php
//   {web}           : the pages a browser is sent to (/, auto_login.php, desktop_login.php,
//                     resend-verification.php, pricing.php, credits.php, support.php, history.php)
//   /downloads/     : the update package, also over HTTPS on https://localhost:5443 (self-signed
//                     certificate in cert/, trusted by stubs/trust-cert.sh).
// Speech is recognised for real (ffmpeg + pocketsphinx, English). Everything is kept in memory.
//
// Start: dotnet run --project stubs/PortalServer -- --urls http://127.0.0.1:5080
// Settings (environment, command line --NAME=value or appsettings): urls, PORTAL_HTTPS_PORT (5443, 0 = off),
// PORTAL_ACCOUNTS (accounts.json), PORTAL_CERT_DIR (cert/), PORTAL_UPDATE_VERSION (1.0.0),
// PORTAL_UPDATE_MANDATORY (1 = mandatory), PORTAL_UPDATE_SHA256 (announced hash instead of the real one).
// "--make-cert" only makes (or keeps) the certificate and exits.
using System.Globalization;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Features;
using PortalServer;
using static PortalServer.Pages;

// Builds a Kestrel host on the configured URLs plus an optional HTTPS port whose certificate comes
// from DevCert, then maps minimal-API endpoints that share one in-memory Portal object, touched
// under its Gate lock. API calls find the user by Bearer token and web pages by the portal_session
// cookie, while the upload, start, save and rename calls also need the X-Desktop-CSRF header to
// equal the body's csrf_token. A transcription takes an upload, which stores the file and records
// it under a random token, then a start call that consumes the token, charges credit and runs
// recognition in the background, with a semaphore of half the processor count (at least one)
// bounding parallel jobs. The client polls until the record is completed or failed, and a failed
// job refunds a positive charge through the ledger.
string projectDir = typeof(Portal).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
    .First(a => a.Key == "ProjectDir").Value!;

bool makeCertOnly = args.Contains("--make-cert");
var builder = WebApplication.CreateBuilder(args.Where(a => a != "--make-cert").ToArray());
var cfg = builder.Configuration;
string certDir = cfg["PORTAL_CERT_DIR"] ?? Path.Combine(projectDir, "cert");
var cert = DevCert.LoadOrCreate(certDir);
if (makeCertOnly)
{
    Console.WriteLine(Path.Combine(certDir, DevCert.CrtName));
    return;
}

string urls = cfg["urls"] ?? "http://127.0.0.1:5080";
int httpsPort = int.Parse(cfg["PORTAL_HTTPS_PORT"] ?? "5443", CultureInfo.InvariantCulture);
builder.WebHost.UseUrls(httpsPort > 0 ? $"{urls};https://localhost:{httpsPort}" : urls);
builder.WebHost.ConfigureKestrel(k =>
{
    k.Limits.MaxRequestBodySize = 1L << 30;
    k.ConfigureHttpsDefaults(h => h.ServerCertificate = cert);
});
builder.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = 1L << 30);
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
    o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
});
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

var portal = Portal.Load(cfg["PORTAL_ACCOUNTS"] ?? Path.Combine(projectDir, "accounts.json"));
string uploadDir = Directory.CreateTempSubdirectory("portal-uploads-").FullName;
string downloadDir = Directory.CreateTempSubdirectory("portal-downloads-").FullName;
var update = Updates.Create(downloadDir, cfg["PORTAL_UPDATE_VERSION"] ?? "1.0.0");
bool updateMandatory = cfg["PORTAL_UPDATE_MANDATORY"] is "1" or "true";
string updateSha256 = string.IsNullOrWhiteSpace(cfg["PORTAL_UPDATE_SHA256"]) ? update.Sha256 : cfg["PORTAL_UPDATE_SHA256"]!.Trim();
string releaseDate = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
var jobSlots = new SemaphoreSlim(Math.Max(1, Environment.ProcessorCount / 2));
const string SessionCookie = "portal_session";

var app = builder.Build();
app.Lifetime.ApplicationStopped.Register(() =>
{
    foreach (var dir in new[] { uploadDir, downloadDir })
        try { Directory.Delete(dir, true); } catch { }
});
app.Use(async (ctx, next) =>
{
    await next();
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {ctx.Request.Method} {ctx.Request.Scheme}://{ctx.Request.Host}{ctx.Request.Path} → {ctx.Response.StatusCode}");
});

// ---- helpers -------------------------------------------------------------------------------

IResult Fail(string message, int status = 200) => Results.Json(new { success = false, message }, statusCode: status);
IResult NoSession() => Fail("Oturum geçersiz.", 401);
IResult CsrfFail() => Fail("Güvenlik doğrulaması başarısız (CSRF belirteci eşleşmiyor).", 403);

User? ApiUser(HttpRequest r)
{
    string h = r.Headers.Authorization.ToString();
    return h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? portal.UserForToken(h[7..].Trim()) : null;
}

User? WebUser(HttpRequest r) => portal.UserForSession(r.Cookies[SessionCookie]);

// The header set by the client must equal the csrf_token it put in the body.
bool CsrfOk(HttpRequest r, string? field)
{
    string header = r.Headers["X-Desktop-CSRF"].ToString();
    return header.Length > 0 && header == field;
}

static async Task<JsonObject?> ReadJson(HttpRequest r)
{
    try { return await r.ReadFromJsonAsync<JsonObject>(); }
    catch { return null; }
}

static string? Str(JsonObject o, string key) => o[key] is JsonValue v
    ? (v.TryGetValue(out string? s) ? s : v.ToJsonString())
    : null;

static bool Flag(JsonObject o, string key) => o[key] is JsonValue v
    && ((v.TryGetValue(out bool b) && b) || (v.TryGetValue(out int i) && i != 0) || (v.TryGetValue(out string? s) && s is "1" or "true"));

static int? Int(string? s) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : null;

object SignedInAnswer(User user, string? status)
{
    var (token, expires) = portal.IssueToken(user);
    lock (portal.Gate)
        return new { success = true, status, token, expires_at = Portal.IsoUtc(expires), user = user.ToJson() };
}

void SetSession(HttpResponse res, User user) => res.Cookies.Append(SessionCookie, portal.StartSession(user),
    new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Lax, Path = "/" });

// ---- sign-in -------------------------------------------------------------------------------

app.MapPost("/api/login.php", async (HttpRequest req) =>
{
    var body = await ReadJson(req);
    if (body == null) return Fail("Geçersiz istek.", 400);
    var user = portal.CheckPassword(Str(body, "email"), Str(body, "password"));
    return user == null ? Fail("E-posta veya şifre hatalı.") : Results.Json(SignedInAnswer(user, null));
});

app.MapPost("/api/browser_login_poll.php", async (HttpRequest req) =>
{
    var body = await ReadJson(req);
    if (body == null) return Fail("Geçersiz istek.", 400);
    var (status, message, user) = portal.Poll(Str(body, "request_id"), Str(body, "verifier"), Str(body, "short_code"));
    if (status == "approved" && user != null) return Results.Json(SignedInAnswer(user, status));
    return Results.Json(new { success = true, status, message });
});

app.MapGet("/api/get_api_key.php", (HttpRequest req) =>
    ApiUser(req) is { } user ? Results.Json(new { success = true, api_key = user.ApiKey }) : NoSession());

// ---- credit, version, history ----------------------------------------------------------------

app.MapGet("/api/get_user_credit.php", (HttpRequest req) =>
{
    if (ApiUser(req) is not { } user) return NoSession();
    lock (portal.Gate)
        return Results.Json(new { success = true, data = new { credit_minutes = user.CreditMinutes, email = user.Email } });
});

// Open to all: the client asks before sign-in too, with or without a (possibly stale) Bearer.
app.MapGet("/api/check_version.php", () =>
{
    return Results.Json(new
    {
        success = true,
        data = new
        {
            version_number = update.Version,
            download_url = $"https://localhost:{httpsPort}/downloads/{update.FileName}",
            release_notes = $"Ses Döküm Pro {update.Version} sürümü.",
            is_mandatory = updateMandatory,
            file_size = update.Size,
            sha256 = updateSha256,
            release_date = releaseDate
        }
    });
});

app.MapGet("/api/transcribe/history", (HttpRequest req) =>
{
    if (ApiUser(req) is not { } user) return NoSession();
    int limit = Math.Clamp(Int(req.Query["limit"]) ?? 20, 1, 100);
    string search = req.Query["search"].ToString().Trim();
    lock (portal.Gate)
    {
        var mine = portal.Transcriptions
            .Where(t => t.UserId == user.Id && (search.Length == 0
                || CultureInfo.GetCultureInfo("tr-TR").CompareInfo.IndexOf(t.FileName, search, CompareOptions.IgnoreCase) >= 0))
            .OrderByDescending(t => t.CreatedAt).ThenByDescending(t => t.Id)
            .ToList();
        int totalPages = Math.Max(1, (mine.Count + limit - 1) / limit);
        int page = Math.Clamp(Int(req.Query["page"]) ?? 1, 1, totalPages);
        var items = mine.Skip((page - 1) * limit).Take(limit).Select(t => new
        {
            id = t.Id,
            file_name = t.FileName,
            status = t.Status,
            duration_seconds = Math.Round(t.DurationSeconds, 3),
            created_at = Portal.Iso(t.CreatedAt)
        }).ToList();
        return Results.Json(new
        {
            success = true,
            data = new { items, pagination = new { page, limit, total = mine.Count, total_pages = totalPages } }
        });
    }
});

app.MapGet("/api/transcribe/{id:int}", (HttpRequest req, int id) =>
{
    if (ApiUser(req) is not { } user) return NoSession();
    lock (portal.Gate)
    {
        if (portal.FindTranscription(user.Id, id) is not { } t) return Fail("Döküm bulunamadı.", 404);
        return Results.Json(new
        {
            success = true,
            data = new
            {
                id = t.Id,
                filename = t.FileName,
                status = t.Status,
                text = t.Text,
                duration_seconds = Math.Round(t.DurationSeconds, 3),
                speaker_labels_enabled = t.SpeakerLabels,
                time_labels_enabled = t.TimeLabels,
                transcription_mode = t.Mode,
                source_sha256 = t.SourceSha256,
                created_at = Portal.Iso(t.CreatedAt),
                edited_at = t.EditedAt is { } e ? Portal.Iso(e) : null
            }
        });
    }
});

// ---- desktop transcription calls --------------------------------------------------------------

app.MapPost("/ajax/upload_audio_desktop.php", async (HttpRequest req) =>
{
    if (ApiUser(req) is not { } user) return NoSession();
    if (!req.HasFormContentType) return Fail("Çok parçalı form bekleniyordu.", 400);
    var form = await req.ReadFormAsync();
    if (!CsrfOk(req, form["csrf_token"])) return CsrfFail();
    var file = form.Files.GetFile("audio_file");
    if (file == null || file.Length == 0) return Fail("Ses dosyası gönderilmedi.", 400);

    string token = Portal.RandomHex(16);
    string ext = Path.GetExtension(file.FileName).ToLowerInvariant();
    string path = Path.Combine(uploadDir, token + (Regex.IsMatch(ext, @"^\.[a-z0-9]{1,5}$") ? ext : ".bin"));
    await using (var fs = File.Create(path))
        await file.CopyToAsync(fs);

    double duration = await Recognizer.MeasureAsync(path);
    if (duration <= 0)
    {
        File.Delete(path);
        return Fail("Dosya okunamadı: ses içeren bir medya dosyası değil.");
    }
    string name = form["original_source_name"].ToString();
    lock (portal.Gate)
        portal.Uploads[token] = new Upload
        {
            Token = token, UserId = user.Id, FilePath = path, DurationSeconds = duration,
            OriginalName = string.IsNullOrWhiteSpace(name) ? file.FileName : name
        };
    return Results.Json(new { success = true, provider = "pocketsphinx", temp_file_token = token, duration_seconds = Math.Round(duration, 3) });
});

app.MapPost("/ajax/start_transcription_desktop.php", async (HttpRequest req) =>
{
    if (ApiUser(req) is not { } user) return NoSession();
    var body = await ReadJson(req);
    if (body == null) return Fail("Geçersiz istek.", 400);
    if (!CsrfOk(req, Str(body, "csrf_token"))) return CsrfFail();

    string? token = Str(body, "temp_file_token");
    bool advanced = Str(body, "transcription_mode") == "advanced";
    Transcription rec;
    Upload? upload;
    lock (portal.Gate)
    {
        if (token == null || !portal.Uploads.TryGetValue(token, out upload) || upload.UserId != user.Id)
            return Fail("Yüklenen dosya bulunamadı; lütfen dosyayı yeniden yükleyin.");
        double cost = Portal.CreditCost(upload.DurationSeconds, advanced);
        if (user.CreditMinutes < cost)
            return Fail($"Yetersiz kredi. Gerekli: {Minutes(cost)}, Mevcut: {Minutes(user.CreditMinutes)}.");

        portal.Uploads.Remove(token);
        rec = portal.NewTranscription(user.Id);
        string? fileName = Str(body, "file_name");
        rec.FileName = string.IsNullOrWhiteSpace(fileName) ? upload.OriginalName : fileName;
        rec.DurationSeconds = upload.DurationSeconds;
        rec.SpeakerLabels = Flag(body, "speaker_labels");
        rec.TimeLabels = Flag(body, "time_labels");
        rec.Mode = advanced ? "advanced" : "standard";
        rec.SpeakersExpected = Int(Str(body, "speakers_expected"));
        rec.Keyterms = (body["keyterms"] as JsonArray)?.Select(k => k?.ToString() ?? "").Where(k => k.Length > 0).ToList() ?? new();
        rec.SourceSha256 = Str(body, "source_sha256");
        rec.ChargedMinutes = cost;
        portal.AddLedger(user, $"Döküm #{rec.Id} ({rec.FileName}, {(advanced ? "gelişmiş" : "standart")})", -cost);
    }
    _ = Task.Run(() => RunJobAsync(rec, upload.FilePath));
    lock (portal.Gate)
        return Results.Json(new
        {
            success = true, job_id = rec.JobId, transcription_id = rec.Id,
            charged_credits = rec.ChargedMinutes, remaining_credits = user.CreditMinutes
        });
});

app.MapGet("/ajax/check_transcription_desktop.php", (HttpRequest req) =>
{
    if (ApiUser(req) is not { } user) return NoSession();
    lock (portal.Gate)
    {
        var t = portal.FindTranscription(user.Id, Int(req.Query["transcription_id"]) ?? 0);
        if (t == null || t.JobId != req.Query["job_id"].ToString()) return Fail("Döküm işi bulunamadı.", 404);
        return t.Status switch
        {
            "completed" => Results.Json(new
            {
                success = true, status = t.Status, transcription_id = t.Id, text = t.Text,
                audio_duration = Math.Round(t.DurationSeconds, 3),
                charged_credits = t.ChargedMinutes,
                remaining_credits = user.CreditMinutes,
                segments = t.Segments.Select(s => new { s = s.StartMs, e = s.EndMs, speaker = s.Speaker, text = s.Text })
            }),
            "failed" => Results.Json(new
            {
                success = true, status = t.Status, transcription_id = t.Id, code = t.ErrorCode, error = t.Error,
                remaining_credits = user.CreditMinutes
            }),
            _ => Results.Json(new { success = true, status = t.Status, transcription_id = t.Id })
        };
    }
});

app.MapPost("/ajax/save_edited_transcription_desktop.php", async (HttpRequest req) =>
{
    if (ApiUser(req) is not { } user) return NoSession();
    var body = await ReadJson(req);
    if (body == null) return Fail("Geçersiz istek.", 400);
    if (!CsrfOk(req, Str(body, "csrf_token"))) return CsrfFail();
    string? text = Str(body, "text");
    lock (portal.Gate)
    {
        if (portal.FindTranscription(user.Id, Int(Str(body, "transcription_id")) ?? 0) is not { } t)
            return Fail("Döküm bulunamadı.", 404);
        if (t.Status != "completed") return Fail("Yalnız tamamlanmış dökümler düzenlenebilir.");
        if (string.IsNullOrWhiteSpace(text)) return Fail("Metin boş olamaz.");
        t.Text = text;
        t.EditedAt = DateTimeOffset.Now;
        return Results.Json(new { success = true, transcription_id = t.Id, saved_at = Portal.Iso(t.EditedAt.Value) });
    }
});

app.MapPost("/ajax/rename_speakers_desktop.php", async (HttpRequest req) =>
{
    if (ApiUser(req) is not { } user) return NoSession();
    var body = await ReadJson(req);
    if (body == null) return Fail("Geçersiz istek.", 400);
    if (!CsrfOk(req, Str(body, "csrf_token"))) return CsrfFail();

    var renames = new Dictionary<string, string>(StringComparer.Ordinal);
    foreach (var item in body["renames"] as JsonArray ?? new JsonArray())
    {
        if (item is not JsonObject o) continue;
        string from = (Str(o, "from") ?? "").Trim(), to = (Str(o, "to") ?? "").Trim();
        if (from.Length == 0 || to.Length == 0) continue;
        if (Regex.IsMatch(to, @"[\x00-\x1F\x7F:\[\]]")) return Fail($"Geçersiz konuşmacı adı: {to}");
        renames[from] = to;
    }
    if (renames.Count == 0) return Fail("Yeniden adlandırılacak konuşmacı yok.");

    lock (portal.Gate)
    {
        if (portal.FindTranscription(user.Id, Int(Str(body, "transcription_id")) ?? 0) is not { } t)
            return Fail("Döküm bulunamadı.", 404);
        if (t.Status != "completed") return Fail("Yalnız tamamlanmış dökümlerde konuşmacı adlandırılabilir.");
        var (text, count) = Speakers.Rename(t.Text, renames);
        t.Text = text;
        foreach (var s in t.Segments)
            if (s.Speaker != null && renames.TryGetValue(s.Speaker, out var to)) s.Speaker = to;
        if (count > 0) t.EditedAt = DateTimeOffset.Now;
        return Results.Json(new { success = true, transcription_id = t.Id, renamed_lines = count, text = t.Text });
    }
});

async Task RunJobAsync(Transcription rec, string path)
{
    await jobSlots.WaitAsync();
    try
    {
        var words = await Recognizer.RecognizeAsync(path);
        if (words.Count == 0)
        {
            FailJob(rec, "empty_transcript", "Kayıtta tanınabilir konuşma bulunamadı.");
            return;
        }
        var segments = Recognizer.GroupLines(words, rec.SpeakerLabels);
        lock (portal.Gate)
        {
            rec.Segments = segments;
            rec.Text = Recognizer.FormatText(segments, rec.TimeLabels);
            rec.Status = "completed";
        }
    }
    catch (Exception ex)
    {
        FailJob(rec, "recognition_failed", "Ses tanıma başarısız oldu: " + ex.Message);
    }
    finally
    {
        jobSlots.Release();
        try { File.Delete(path); } catch { }
    }
}

// A failed job gives its credit back.
void FailJob(Transcription rec, string code, string error)
{
    lock (portal.Gate)
    {
        rec.Status = "failed";
        rec.ErrorCode = code;
        rec.Error = error;
        if (portal.FindUser(rec.UserId) is { } user && rec.ChargedMinutes > 0)
            portal.AddLedger(user, $"İade: döküm #{rec.Id} başarısız", rec.ChargedMinutes);
    }
}

// ---- web pages -----------------------------------------------------------------------------

app.MapGet("/", (HttpRequest req) =>
{
    var user = WebUser(req);
    if (user == null)
    {
        string notice = req.Query["login"] == "required"
            ? "<p class=\"error\">Otomatik giriş bağlantısı geçersiz ya da süresi dolmuş. Lütfen giriş yapın.</p>"
            : "<p>Giriş yapılmadı.</p>";
        return Html("Giriş", null, notice + LoginForm("/") +
            "<p>Hesabınız yok mu? Bu deneme sunucusunda kayıt kapalıdır; hazır hesaplar accounts.json dosyasındadır.</p>");
    }
    int count;
    lock (portal.Gate) count = portal.Transcriptions.Count(t => t.UserId == user.Id);
    string verified = user.IsVerified ? "Doğrulanmış" : "Doğrulanmamış (<a href=\"/resend-verification.php\">doğrulama bağlantısı gönder</a>)";
    return Html("Kontrol Paneli", user, $"""
        <p>Hoş geldiniz, {H(user.Name)}.</p>
        <table>
          <tr><th>E-posta</th><td>{H(user.Email)}</td></tr>
          <tr><th>Kalan kredi</th><td>{Minutes(user.CreditMinutes)}</td></tr>
          <tr><th>E-posta durumu</th><td>{verified}</td></tr>
          <tr><th>Dökümler</th><td><a href="/history.php">{count} döküm</a></td></tr>
        </table>
        """);
});

app.MapPost("/", async (HttpRequest req, HttpResponse res) =>
{
    var form = await req.ReadFormAsync();
    var user = portal.CheckPassword(form["email"], form["password"]);
    if (user == null)
        return Html("Giriş", null, "<p class=\"error\">E-posta veya şifre hatalı.</p>" + LoginForm("/", null, form["email"]), 401);
    SetSession(res, user);
    return Results.Redirect("/");
});

app.MapGet("/auto_login.php", (HttpRequest req, HttpResponse res) =>
{
    var user = portal.UserForToken(req.Query["token"]);
    if (user == null) return Results.Redirect("/?login=required");
    string page = req.Query["page"].ToString();
    if (page is not ("pricing.php" or "credits.php" or "support.php" or "history.php")) page = "";
    SetSession(res, user);
    return Results.Redirect("/" + page);
});

app.MapGet("/desktop_login.php", (HttpRequest req) =>
    Html("Masaüstü uygulamasına giriş", WebUser(req),
        "<p>Uygulamada görünen doğrulama kodunun aşağıdakiyle aynı olduğunu kontrol edin (ya da kodu yazın) ve giriş yapın.</p>"
        + LoginForm("/desktop_login.php", req.Query["code"].ToString())));

app.MapPost("/desktop_login.php", async (HttpRequest req, HttpResponse res) =>
{
    var form = await req.ReadFormAsync();
    string code = Portal.NormalizeShortCode(form["code"]);
    string retry = LoginForm("/desktop_login.php", code, form["email"]);
    var user = portal.CheckPassword(form["email"], form["password"]);
    if (user == null)
        return Html("Masaüstü uygulamasına giriş", null, "<p class=\"error\">E-posta veya şifre hatalı.</p>" + retry, 401);
    if (portal.Approve(code, user) is { } error)
        return Html("Masaüstü uygulamasına giriş", null, $"<p class=\"error\">{H(error)}</p>" + retry, 400);
    SetSession(res, user);
    return Html("Giriş onaylandı", user,
        $"<p class=\"ok\">Kod <span class=\"code\">{H(code)}</span> onaylandı.</p>" +
        "<p>Masaüstü uygulaması oturumunuzu açıyor; bu pencereyi kapatabilirsiniz.</p>");
});

app.MapGet("/resend-verification.php", (HttpRequest req) =>
{
    var user = WebUser(req);
    return Html("E-posta doğrulama", user, $"""
        <p>Doğrulama bağlantısını yeniden göndermek için e-posta adresinizi girin.</p>
        <form method="post"><label>E-posta <input name="email" type="email" value="{H(user?.Email)}"></label>
        <p><button type="submit">Gönder</button></p></form>
        """);
});

app.MapPost("/resend-verification.php", async (HttpRequest req) =>
{
    var form = await req.ReadFormAsync();
    string email = form["email"].ToString().Trim();
    lock (portal.Gate)
    {
        var user = portal.Users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
        if (user == null)
            return Html("E-posta doğrulama", null, "<p class=\"error\">Bu e-posta adresiyle kayıtlı hesap bulunamadı.</p>", 404);
        return Html("E-posta doğrulama", null, user.IsVerified
            ? "<p class=\"ok\">Bu hesabın e-posta adresi zaten doğrulanmış.</p>"
            : $"<p class=\"ok\">Doğrulama bağlantısı {H(user.Email)} adresine gönderildi (bu deneme sunucusu e-posta göndermez).</p>");
    }
});

app.MapGet("/pricing.php", (HttpRequest req) => Html("Kredi Satın Al", WebUser(req), """
    <p>1 kredi = 1 dakika standart döküm. Başlayan her dakika sayılır; gelişmiş döküm dakika başına 2 kredidir.</p>
    <table><tr><th>Paket</th><th>Kredi</th><th>Fiyat</th></tr>
      <tr><td>Başlangıç</td><td>60 dk</td><td>49 TL</td></tr>
      <tr><td>Standart</td><td>300 dk</td><td>199 TL</td></tr>
      <tr><td>Profesyonel</td><td>1000 dk</td><td>549 TL</td></tr>
    </table>
    <p>Bu deneme sunucusunda ödeme alınmaz.</p>
    """));

app.MapGet("/credits.php", (HttpRequest req) =>
{
    var user = WebUser(req);
    if (user == null) return Html("Kredi Kullanım Geçmişi", null, NotSignedIn, 401);
    lock (portal.Gate)
    {
        var rows = string.Concat(portal.Ledger.Where(l => l.UserId == user.Id).Reverse().Select(l =>
            $"<tr><td>{Date(l.At)}</td><td>{H(l.Description)}</td><td>{(l.Minutes > 0 ? "+" : "")}{Minutes(l.Minutes)}</td><td>{Minutes(l.Balance)}</td></tr>"));
        return Html("Kredi Kullanım Geçmişi", user,
            $"<p>Kalan kredi: <strong>{Minutes(user.CreditMinutes)}</strong></p>" +
            $"<table><tr><th>Tarih</th><th>Açıklama</th><th>Değişim</th><th>Bakiye</th></tr>{rows}</table>");
    }
});

app.MapGet("/history.php", (HttpRequest req) =>
{
    var user = WebUser(req);
    if (user == null) return Html("Dökümlerim", null, NotSignedIn, 401);
    lock (portal.Gate)
    {
        var mine = portal.Transcriptions.Where(t => t.UserId == user.Id).OrderByDescending(t => t.CreatedAt).ToList();
        var rows = string.Concat(mine.Select(t =>
            $"<tr><td>{Date(t.CreatedAt)}</td><td>{H(t.FileName)}</td><td>{Duration(t.DurationSeconds)}</td><td>{StatusText(t.Status)}</td>" +
            $"<td>{H(t.Text.Length > 120 ? t.Text[..120] + "…" : t.Text)}</td></tr>"));
        return Html("Dökümlerim", user, mine.Count == 0 ? "<p>Henüz döküm yok.</p>" :
            $"<table><tr><th>Tarih</th><th>Dosya</th><th>Süre</th><th>Durum</th><th>Metin</th></tr>{rows}</table>");
    }
});

app.MapGet("/support.php", (HttpRequest req) =>
{
    var user = WebUser(req);
    return Html("Destek", user,
        "<p>Sorularınız için destek@example.com adresine yazın; yanıt hesabınızın e-posta adresine gönderilir.</p>" +
        (user == null ? "" : $"<p>Hesabınız: {H(user.Email)}</p>"));
});

app.MapGet("/downloads/", (HttpRequest req) => Html("İndirmeler", WebUser(req), $"""
    <table><tr><th>Dosya</th><th>Sürüm</th><th>Boyut</th><th>SHA-256</th></tr>
    <tr><td><a href="/downloads/{H(update.FileName)}">{H(update.FileName)}</a></td><td>{H(update.Version)}</td>
        <td>{update.Size} bayt</td><td><code>{update.Sha256}</code></td></tr></table>
    """));
app.MapGet("/downloads/{file}", (string file) => file == update.FileName
    ? Results.File(update.Path, "application/octet-stream")
    : Results.NotFound());

app.Run();
