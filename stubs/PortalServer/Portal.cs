// In-memory state of the stand-in service: accounts and balances, sign-in tokens, browser
// sign-in requests, web sessions, uploads, transcription records and the credit ledger.
// Every access goes through one lock (Gate); nothing is written to disk.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PortalServer;

public sealed class User
{
    public int Id { get; set; }
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string Name { get; set; } = "";
    public double CreditMinutes { get; set; }
    public bool IsVerified { get; set; }
    public string ApiKey { get; set; } = "";

    public object ToJson() => new
    {
        id = Id,
        email = Email,
        name = Name,
        credit_minutes = CreditMinutes,
        is_verified = IsVerified
    };
}

public sealed class Upload
{
    public string Token = "";
    public int UserId;
    public string FilePath = "";
    public string OriginalName = "";
    public double DurationSeconds;
}

public sealed class Segment
{
    public long StartMs;
    public long EndMs;
    public string? Speaker;
    public string Text = "";
}

public sealed class Transcription
{
    public int Id;
    public int UserId;
    public string JobId = "";
    public string FileName = "";
    public string Status = "processing"; // processing → completed | failed
    public string Text = "";
    public List<Segment> Segments = new();
    public double DurationSeconds;
    public bool SpeakerLabels;
    public bool TimeLabels;
    public string Mode = "standard";
    public int? SpeakersExpected;
    public List<string> Keyterms = new();
    public string? SourceSha256;
    public double ChargedMinutes;
    public string? ErrorCode;
    public string? Error;
    public DateTimeOffset CreatedAt;
    public DateTimeOffset? EditedAt;
}

public sealed class BrowserRequest
{
    public string RequestId = "";
    public string Verifier = "";
    public string ShortCode = "";
    public DateTimeOffset CreatedAt;
    public bool Delivered;
}

public sealed record LedgerEntry(int UserId, DateTimeOffset At, string Description, double Minutes, double Balance);

public sealed class Portal
{
    public static readonly TimeSpan TokenLifetime = TimeSpan.FromDays(30);
    public static readonly TimeSpan BrowserRequestLifetime = TimeSpan.FromMinutes(10);

    public readonly object Gate = new();
    public readonly List<User> Users = new();
    public readonly Dictionary<string, (int UserId, DateTimeOffset ExpiresAt)> Tokens = new();
    public readonly Dictionary<string, int> WebSessions = new();
    public readonly Dictionary<string, BrowserRequest> BrowserRequests = new();
    public readonly Dictionary<string, (int UserId, DateTimeOffset ApprovedAt)> Approvals = new();
    public readonly Dictionary<string, Upload> Uploads = new();
    public readonly List<Transcription> Transcriptions = new();
    public readonly List<LedgerEntry> Ledger = new();
    private int _nextTranscriptionId = 1;

    public static Portal Load(string accountsPath)
    {
        var portal = new Portal();
        var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
        var users = JsonSerializer.Deserialize<List<User>>(File.ReadAllText(accountsPath), options) ?? new();
        foreach (var u in users)
        {
            u.ApiKey = "key_" + RandomHex(24);
            portal.Users.Add(u);
            portal.Ledger.Add(new LedgerEntry(u.Id, DateTimeOffset.Now, "Açılış bakiyesi", u.CreditMinutes, u.CreditMinutes));
        }
        return portal;
    }

    public static string RandomHex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    public static string Iso(DateTimeOffset t) => t.ToString("yyyy-MM-dd'T'HH:mm:sszzz");

    public static string IsoUtc(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

    // Caller holds Gate.
    public User? FindUser(int id) => Users.FirstOrDefault(u => u.Id == id);

    public User? CheckPassword(string? email, string? password)
    {
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password)) return null;
        lock (Gate)
        {
            var user = Users.FirstOrDefault(u => string.Equals(u.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));
            return user != null && user.Password == password ? user : null;
        }
    }

    public (string Token, DateTimeOffset ExpiresAt) IssueToken(User user)
    {
        lock (Gate)
        {
            string token = RandomHex(32);
            var expires = DateTimeOffset.UtcNow + TokenLifetime;
            Tokens[token] = (user.Id, expires);
            return (token, expires);
        }
    }

    public User? UserForToken(string? token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        lock (Gate)
        {
            if (!Tokens.TryGetValue(token, out var t)) return null;
            if (t.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                Tokens.Remove(token);
                return null;
            }
            return FindUser(t.UserId);
        }
    }

    public User? UserForSession(string? sessionId)
    {
        if (string.IsNullOrEmpty(sessionId)) return null;
        lock (Gate)
        {
            return WebSessions.TryGetValue(sessionId, out int id) ? FindUser(id) : null;
        }
    }

    public string StartSession(User user)
    {
        lock (Gate)
        {
            string id = RandomHex(24);
            WebSessions[id] = user.Id;
            return id;
        }
    }

    // ---- Browser sign-in -------------------------------------------------------------------

    public static readonly Regex ShortCodePattern = new(@"^[A-Z2-9]{4}-[A-Z2-9]{4}$");

    /// <summary>"kq7m4tzp" / " KQ7M-4TZP " → "KQ7M-4TZP"; anything else stays as typed (and fails the pattern).</summary>
    public static string NormalizeShortCode(string? code)
    {
        string c = Regex.Replace((code ?? "").ToUpperInvariant(), @"\s", "");
        if (c.Length == 8 && !c.Contains('-')) c = c[..4] + "-" + c[4..];
        return c;
    }

    /// <summary>Answers one poll: (status, message, user to sign in when approved).</summary>
    public (string Status, string? Message, User? User) Poll(string? requestId, string? verifier, string? shortCode)
    {
        if (requestId == null || !Regex.IsMatch(requestId, "^[0-9a-fA-F]{32}$")
            || verifier == null || !Regex.IsMatch(verifier, "^[0-9a-fA-F]{64}$")
            || shortCode == null || !ShortCodePattern.IsMatch(shortCode))
        {
            return ("invalid", "Giriş isteği geçersiz.", null);
        }

        lock (Gate)
        {
            var now = DateTimeOffset.UtcNow;
            if (!BrowserRequests.TryGetValue(requestId, out var req))
            {
                if (BrowserRequests.Values.Any(r => r.ShortCode == shortCode))
                {
                    return ("invalid", "Bu doğrulama kodu başka bir giriş isteğine ait.", null);
                }
                req = new BrowserRequest { RequestId = requestId, Verifier = verifier, ShortCode = shortCode, CreatedAt = now };
                BrowserRequests[requestId] = req;
            }
            else if (!CryptographicOperations.FixedTimeEquals(
                         System.Text.Encoding.ASCII.GetBytes(req.Verifier.ToLowerInvariant()),
                         System.Text.Encoding.ASCII.GetBytes(verifier.ToLowerInvariant()))
                     || req.ShortCode != shortCode)
            {
                return ("invalid", "Giriş isteği doğrulanamadı.", null);
            }

            if (req.Delivered)
            {
                return ("used", "Bu giriş isteği zaten kullanıldı.", null);
            }
            if (now - req.CreatedAt > BrowserRequestLifetime)
            {
                Approvals.Remove(shortCode);
                return ("expired", "Giriş isteğinin süresi doldu.", null);
            }
            if (Approvals.TryGetValue(shortCode, out var approval) && now - approval.ApprovedAt <= BrowserRequestLifetime)
            {
                Approvals.Remove(shortCode);
                req.Delivered = true;
                return ("approved", null, FindUser(approval.UserId));
            }
            return ("pending", null, null);
        }
    }

    /// <summary>Approves the request with this short code for the user; returns an error text or null.</summary>
    public string? Approve(string shortCode, User user)
    {
        if (!ShortCodePattern.IsMatch(shortCode))
        {
            return "Doğrulama kodu geçersiz. Kod, uygulamada görünen 8 karakterdir (ör. KQ7M-4TZP).";
        }
        lock (Gate)
        {
            var now = DateTimeOffset.UtcNow;
            var req = BrowserRequests.Values.FirstOrDefault(r => r.ShortCode == shortCode);
            if (req != null && (req.Delivered || now - req.CreatedAt > BrowserRequestLifetime))
            {
                return "Bu doğrulama koduna ait giriş isteği kullanılmış ya da süresi dolmuş. Uygulamada yeni bir giriş başlatın.";
            }
            Approvals[shortCode] = (user.Id, now);
            return null;
        }
    }

    // ---- Transcriptions and credit ---------------------------------------------------------

    /// <summary>
    /// Every started minute counts (at least one); advanced mode costs twice as much. A tenth of a
    /// second of container padding (an MP3 part of exactly 15:00 measures 900.03 s) starts no minute.
    /// </summary>
    public static double CreditCost(double durationSeconds, bool advanced)
        => Math.Max(1, Math.Ceiling(Math.Max(0, durationSeconds - 0.1) / 60.0)) * (advanced ? 2 : 1);

    // Caller holds Gate.
    public void AddLedger(User user, string description, double minutes)
    {
        user.CreditMinutes = Math.Round(user.CreditMinutes + minutes, 2);
        Ledger.Add(new LedgerEntry(user.Id, DateTimeOffset.Now, description, minutes, user.CreditMinutes));
    }

    // Caller holds Gate.
    public Transcription NewTranscription(int userId)
    {
        var t = new Transcription
        {
            Id = _nextTranscriptionId++,
            UserId = userId,
            JobId = "job_" + RandomHex(12),
            CreatedAt = DateTimeOffset.Now
        };
        Transcriptions.Add(t);
        return t;
    }

    // Caller holds Gate.
    public Transcription? FindTranscription(int userId, int id)
        => Transcriptions.FirstOrDefault(t => t.Id == id && t.UserId == userId);
}
