// The web pages a browser is sent to by the desktop client (control panel, pricing, credit history,
// support, history, e-mail verification, the browser sign-in approval page and the downloads folder).
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Unicode;

namespace PortalServer;

public static class Pages
{
    private static readonly CultureInfo Tr = new("tr-TR");

    private static readonly HtmlEncoder Encoder = HtmlEncoder.Create(UnicodeRanges.All);

    public static string H(string? s) => Encoder.Encode(s ?? "");

    public static IResult Html(string title, User? user, string body, int status = 200)
    {
        string who = user == null
            ? "<a href=\"/\">Giriş yapılmadı</a>"
            : $"{H(user.Email)} · Kredi: {user.CreditMinutes.ToString("0.##", Tr)} dk";
        string html = $$"""
            <!DOCTYPE html>
            <html lang="tr"><head><meta charset="utf-8"><title>{{H(title)}} · Ses Döküm Pro</title>
            <style>
              body { font-family: sans-serif; margin: 0; color: #1e293b; }
              header { background: #2563eb; color: #fff; padding: 10px 20px; display: flex; gap: 16px; align-items: center; }
              header a { color: #fff; } header .who { margin-left: auto; }
              main { padding: 20px; max-width: 900px; }
              table { border-collapse: collapse; } td, th { border: 1px solid #cbd5e1; padding: 4px 8px; text-align: left; }
              .error { color: #b91c1c; font-weight: bold; } .ok { color: #15803d; font-weight: bold; }
              .code { font-family: monospace; font-size: 1.4em; letter-spacing: 2px; }
              label { display: block; margin-top: 8px; }
            </style></head>
            <body><header><strong>Ses Döküm Pro</strong>
              <a href="/">Kontrol Paneli</a><a href="/pricing.php">Fiyatlar</a><a href="/credits.php">Kredi Geçmişi</a>
              <a href="/history.php">Dökümlerim</a><a href="/support.php">Destek</a>
              <span class="who">{{who}}</span></header>
            <main><h1>{{H(title)}}</h1>
            {{body}}
            </main></body></html>
            """;
        return Results.Content(html, "text/html; charset=utf-8", statusCode: status);
    }

    public static string LoginForm(string action, string? code = null, string? email = null)
    {
        string codeField = code == null ? "" :
            $"<label>Doğrulama kodu <input name=\"code\" class=\"code\" size=\"10\" value=\"{H(code)}\" autocomplete=\"off\"></label>";
        return $"""
            <form method="post" action="{H(action)}">
              {codeField}
              <label>E-posta <input name="email" type="email" value="{H(email)}"></label>
              <label>Şifre <input name="password" type="password"></label>
              <p><button type="submit">Giriş Yap</button></p>
            </form>
            """;
    }

    public static string Minutes(double m) => m.ToString("0.##", Tr) + " dk";

    public static string Date(DateTimeOffset t) => t.ToString("dd.MM.yyyy HH:mm", Tr);

    public static string Duration(double seconds)
    {
        var t = TimeSpan.FromSeconds(Math.Round(seconds));
        return t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");
    }

    public static string StatusText(string status) => status switch
    {
        "completed" => "Tamamlandı",
        "processing" => "İşleniyor",
        "failed" => "Başarısız",
        _ => status
    };

    public const string NotSignedIn =
        "<p class=\"error\">Bu sayfayı görmek için giriş yapın: masaüstü uygulamasının menüsünden açın ya da <a href=\"/\">ana sayfada</a> giriş yapın.</p>";
}
