// A stand-in for the product's backend, so the desktop client and its tests run on one machine.
// Sign-in, billing, text generation and speech recognition are plain stand-ins: the sign-in code is
// printed on this console instead of being emailed, a payment is never credited, and generated and
// dictated texts are computed from what the request carries. Everything is kept in memory.
// Start: dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080
// Limits (command line, e.g. --DailyLimit=3): DailyLimit, OtpSeconds, OtpAttempts, ResendSeconds, TokenSeconds.
using System.Buffers.Text;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

// Serves the client's HTTP API as ASP.NET Core minimal-API routes whose handlers share the users,
// challenges, token and generation dictionaries under the lock gate. Sign-in starts with an OTP
// request that stores a Challenge per email, then a verify that creates the User if needed and has
// Issue mint an access and a refresh token, each Grant naming the other as Pair so that refresh
// and logout can revoke both. Protected routes go through Signed, which looks up the bearer access
// token, checks its expiry and runs the handler while still holding the lock. Reply and compose
// share Generate, which checks consent and size limits, replays or refuses a repeated client
// generation id, and charges the daily and monthly counters that Usage resets by date.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
    o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
});
var app = builder.Build();
int dailyLimit = app.Configuration.GetValue("DailyLimit", 20), otpSeconds = app.Configuration.GetValue("OtpSeconds", 600),
    otpAttempts = app.Configuration.GetValue("OtpAttempts", 5), resendSeconds = app.Configuration.GetValue("ResendSeconds", 30),
    tokenSeconds = app.Configuration.GetValue("TokenSeconds", 900);
const int CodeLength = 6, MaxSource = 400, MaxInstruction = 400, MaxProfile = 1500, MaxReferences = 8,
    MaxReferenceCharacters = 4000, MaxContextBytes = 4096;
const string LegalVersion = "2026-01";
var gate = new Lock();
var users = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
var challenges = new Dictionary<string, Challenge>(StringComparer.OrdinalIgnoreCase);
var accessTokens = new Dictionary<string, Grant>(StringComparer.Ordinal);
var refreshTokens = new Dictionary<string, Grant>(StringComparer.Ordinal);
var generations = new Dictionary<string, (string Request, object Answer)>(StringComparer.Ordinal);
var clientErrors = new List<JsonElement>();

app.MapGet("/api/v1/config", (HttpContext c) =>
{
    var site = $"{c.Request.Scheme}://{c.Request.Host}";
    return Results.Json(new
    {
        max_source_characters = MaxSource, max_instruction_length = MaxInstruction,
        features = new Dictionary<string, bool> { ["installations"] = true, ["voice_transcription"] = true,
            ["desktop_context_generation"] = true, ["sender_profile"] = true },
        mac_context_limits = new { profile_characters = MaxProfile, reference_characters = MaxReferenceCharacters,
            references = MaxReferences, context_bytes = MaxContextBytes, input_token_budget = 4096, output_characters = new[] { 400, 600 } },
        legal = new { terms_url = site + "/legal/terms", privacy_url = site + "/legal/privacy", support_url = site + "/support",
            account_deletion_url = site + "/account/delete", terms_version = LegalVersion, privacy_version = LegalVersion,
            ai_provider = "the local stand-in" },
    });
});

app.MapPost("/api/v1/auth/email/otp/request", (HttpContext c, JsonElement b) =>
{
    var email = Str(b, "email")?.Trim() ?? "";
    var at = email.IndexOf('@');
    if (at < 1 || at != email.LastIndexOf('@') || at == email.Length - 1 || email.Length > 254 || email.Any(char.IsWhiteSpace))
        return Fail(c, 400, "INVALID_EMAIL", new { field = "email" });
    lock (gate)
    {
        if (challenges.TryGetValue(email, out var last) && last.SentAt.AddSeconds(resendSeconds) - DateTimeOffset.UtcNow is { Ticks: > 0 } wait)
        {
            var seconds = (int)Math.Ceiling(wait.TotalSeconds);
            return Fail(c, 429, "OTP_RESEND_COOLDOWN", new { retry_after_seconds = seconds }, seconds);
        }
        var code = RandomNumberGenerator.GetInt32((int)Math.Pow(10, CodeLength)).ToString("D" + CodeLength, CultureInfo.InvariantCulture);
        challenges[email] = new(code, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddSeconds(otpSeconds));
        Console.WriteLine($"Sign-in code for {email}: {code}");
    }
    return Results.Json(new { masked_email = email[0] + "***" + email[at..], resend_after = resendSeconds, code_length = CodeLength });
});

app.MapPost("/api/v1/auth/email/otp/verify", (HttpContext c, JsonElement b) =>
{
    var email = Str(b, "email")?.Trim() ?? "";
    lock (gate)
    {
        if (!challenges.TryGetValue(email, out var challenge)) return Fail(c, 400, "INVALID_OTP");
        if (challenge.Used) return Fail(c, 409, "OTP_ALREADY_USED");
        if (challenge.WrongTries >= otpAttempts) return Fail(c, 429, "OTP_ATTEMPTS_EXCEEDED");
        if (DateTimeOffset.UtcNow >= challenge.ExpiresAt) return Fail(c, 410, "OTP_EXPIRED");
        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(Str(b, "code") ?? ""), Encoding.UTF8.GetBytes(challenge.Code)))
            return Fail(c, 400, "INVALID_OTP", new { attempts_remaining = otpAttempts - ++challenge.WrongTries });
        challenge.Used = true;
        if (!users.TryGetValue(email, out var user)) users[email] = user = new("usr_" + Guid.NewGuid().ToString("N")[..16], email);
        var device = b.TryGetProperty("device", out var d) ? Str(d, "device_id") : null;
        return Results.Json(Issue(user, string.IsNullOrWhiteSpace(device) ? Guid.NewGuid().ToString() : device));
    }
});

// Refresh rotates both tokens: the old pair stops working at once.
app.MapPost("/api/v1/auth/refresh", (HttpContext c, JsonElement b) =>
{
    lock (gate)
    {
        if (Str(b, "refresh_token") is not { } token || !refreshTokens.Remove(token, out var grant)) return Fail(c, 401, "TOKEN_EXPIRED");
        accessTokens.Remove(grant.Pair);
        return grant.ExpiresAt <= DateTimeOffset.UtcNow ? Fail(c, 401, "TOKEN_EXPIRED") : Results.Json(Issue(grant.User, grant.DeviceId));
    }
});

app.MapPost("/api/v1/auth/logout", (JsonElement b) =>
{
    lock (gate)
        if (Str(b, "refresh_token") is { } token && refreshTokens.Remove(token, out var grant)) accessTokens.Remove(grant.Pair);
    return Results.Json(new { ok = true });
});

app.MapGet("/api/v1/me", (HttpContext c) => Signed(c, u => Results.Json(Me(u))));

app.MapPost("/api/v1/legal-consent", (HttpContext c, JsonElement b) => Signed(c, u =>
{
    u.Consent = new { terms_version = Str(b, "terms_version") ?? LegalVersion, privacy_version = Str(b, "privacy_version") ?? LegalVersion,
        accepted_at = DateTimeOffset.UtcNow };
    return Results.Json(new { legal_consent = u.Consent });
}));

app.MapPost("/api/v1/installations", (HttpContext c, JsonElement b) => Signed(c, u =>
{
    if (Str(b, "installation_id") is not { Length: > 0 } id) return Invalid(c, "installation_id", "required");
    u.Installations.Add(id);
    return Results.Json(new { attached = true, installation_id = id });
}));

app.MapPost("/reply", (HttpContext c, JsonElement b) => Signed(c, u => Generate(c, u, b, true)));
app.MapPost("/compose", (HttpContext c, JsonElement b) => Signed(c, u => Generate(c, u, b, false)));

app.MapPost("/api/v1/dictation", async (HttpContext c) =>
{
    IFormCollection form;
    byte[] wav = [];
    try
    {
        form = await c.Request.ReadFormAsync();
        if (form.Files.GetFile("audio") is { } file)
        {
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            wav = buffer.ToArray();
        }
    }
    catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or IOException)
    {
        return Invalid(c, "audio", "invalid");
    }
    return Signed(c, u =>
    {
        if (u.Consent is null) return Fail(c, 403, "CONSENT_REQUIRED");
        if (!u.Installations.Contains(c.Request.Headers["X-Installation-ID"].ToString())) return Fail(c, 409, "INSTALLATION_UNKNOWN");
        if (!Pcm(wav, out var samples, out var perSecond)) return Invalid(c, "audio", "invalid");
        var seconds = samples.Length / (double)perSecond;
        if (seconds < 0.5) return Invalid(c, "audio", "too_short");
        if (seconds > 40.5) return Invalid(c, "audio", "too_long");
        var rms = Math.Sqrt(samples.Average(s => (double)s * s));
        var level = Math.Max(-96, 20 * Math.Log10(rms / 32768)).ToString("0", CultureInfo.InvariantCulture);
        var length = seconds.ToString("0.0", CultureInfo.InvariantCulture);
        var language = form["languages"].ToString().Split(',')[0] is { Length: > 0 } first ? first : Primary(c);
        var text = language switch
        {
            "en" => $"Dictated {length} s of audio at {level} dB",
            "kk" => $"{length} с дыбыс айтылды, деңгейі {level} дБ",
            _ => $"Надиктовано {length} с звука, уровень {level} дБ",
        };
        return Results.Json(new { text, language });
    });
});

// Billing stand-in: the hand-off only points at a page of this host; nothing is ever credited.
app.MapPost("/api/v1/web/payment-handoff", (HttpContext c) => Signed(c, _ =>
    Results.Json(new { url = $"https://{c.Request.Host}/payment#handoff={Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32))}" })));

app.MapPost("/api/v1/client-errors", (HttpContext c, JsonElement b) =>
{
    if (string.IsNullOrWhiteSpace(Str(b, "code"))) return Invalid(c, "code", "required");
    lock (gate) clientErrors.Add(b.Clone());
    Console.WriteLine($"Client error: {b.GetRawText()}");
    return Results.Json(new { ok = true });
});
// The crash reports kept so far, for a person or a test to look at.
app.MapGet("/api/v1/client-errors", () => { lock (gate) return Results.Json(clientErrors.ToArray()); });

foreach (var page in new[] { "/legal/terms", "/legal/privacy", "/support", "/account/delete", "/payment" })
    app.MapGet(page, () => Results.Text($"{page}: a page of the backend stand-in. Nothing here is binding and no payment is taken."));
app.MapFallback((HttpContext c) => Fail(c, 404, "NOT_FOUND"));
app.Run();

IResult Signed(HttpContext c, Func<User, IResult> then)
{
    var header = c.Request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return Fail(c, 401, "UNAUTHORIZED");
    lock (gate)
    {
        if (!accessTokens.TryGetValue(header[7..], out var grant) || grant.ExpiresAt <= DateTimeOffset.UtcNow)
            return Fail(c, 401, "TOKEN_EXPIRED");
        return then(grant.User);
    }
}

object Issue(User user, string device)
{
    string access = "at_" + Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32)),
        refresh = "rt_" + Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
    var refreshExpires = DateTimeOffset.UtcNow.AddDays(30);
    accessTokens[access] = new(user, device, DateTimeOffset.UtcNow.AddSeconds(tokenSeconds), refresh);
    refreshTokens[refresh] = new(user, device, refreshExpires, access);
    return new { access_token = access, refresh_token = refresh, expires_in = tokenSeconds, refresh_expires_at = refreshExpires,
        device_id = device, user = new { id = user.Id, email = user.Email }, subscription = Free(), usage = Usage(user), legal_consent = user.Consent };
}

object Me(User u) => new { user = new { id = u.Id, email = u.Email }, subscription = Free(), usage = Usage(u), legal_consent = u.Consent };

static object Free() => new { plan = new { code = "free", name = new Dictionary<string, string> { ["ru"] = "Бесплатный", ["kk"] = "Тегін", ["en"] = "Free" } }, status = "active" };

// Carries both the account's usage fields and the quota fields a generation answer is read with.
object Usage(User u)
{
    var today = DateOnly.FromDateTime(DateTime.UtcNow);
    if (u.Day != today) (u.Day, u.UsedToday) = (today, 0);
    if (u.Month != today.Month) (u.Month, u.UsedMonth) = (today.Month, 0);
    int left = Math.Max(0, dailyLimit - u.UsedToday), monthly = dailyLimit * 30;
    return new { unlimited = false, limited = false, daily_limit = dailyLimit, remaining_today = left, daily_remaining = left,
        remaining_total = left, monthly_limit = monthly, monthly_remaining = Math.Clamp(monthly - u.UsedMonth, 0, monthly),
        purchased_credits = 0, admin_credits = 0, credits = 0, resets_at = ResetsAt() };
}

static DateTimeOffset ResetsAt() => new(DateTime.UtcNow.Date.AddDays(1), TimeSpan.Zero);

IResult Generate(HttpContext c, User u, JsonElement b, bool reply)
{
    if (u.Consent is null) return Fail(c, 403, "CONSENT_REQUIRED");
    string source = Str(b, "source_text") ?? "", instruction = (Str(b, "instruction") ?? "").Trim();
    if (reply && string.IsNullOrWhiteSpace(source)) return Invalid(c, "source_text", "required");
    if (source.Trim().EnumerateRunes().Count() > MaxSource) return Invalid(c, "source_text", "too_long", MaxSource);
    if (!reply && instruction.Length == 0) return Invalid(c, "instruction", "required");
    if (instruction.EnumerateRunes().Count() > MaxInstruction) return Invalid(c, "instruction", "too_long", MaxInstruction);
    var context = b.TryGetProperty("context", out var x) ? x : default;
    var profile = Str(context, "profile");
    string[] references = context.ValueKind == JsonValueKind.Object && context.TryGetProperty("references", out var r) && r.ValueKind == JsonValueKind.Array
        ? r.EnumerateArray().Select(v => v.ValueKind == JsonValueKind.String ? v.GetString()! : "").ToArray() : [];
    if ((profile?.EnumerateRunes().Count() ?? 0) > MaxProfile || references.Length > MaxReferences
        || references.Sum(v => v.EnumerateRunes().Count()) > MaxReferenceCharacters
        || Encoding.UTF8.GetByteCount(profile ?? "") + references.Sum(Encoding.UTF8.GetByteCount) > MaxContextBytes)
        return Invalid(c, "context", "too large");
    // A generation id seen before answers the same request again without spending; another request under it is refused.
    var key = u.Id + "/" + (Str(b, "client_generation_id") ?? Guid.NewGuid().ToString());
    if (generations.TryGetValue(key, out var done))
        return done.Request == b.GetRawText() ? Results.Json(done.Answer) : Fail(c, 409, "CONFLICT", new { reason = "used" });
    Usage(u);
    if (u.UsedToday >= dailyLimit)
        return Fail(c, 429, "DAILY_LIMIT_REACHED", new { limit = dailyLimit, resets_at = ResetsAt() },
            (int)Math.Ceiling((ResetsAt() - DateTimeOffset.UtcNow).TotalSeconds));
    u.UsedToday++;
    u.UsedMonth++;
    var language = Str(b, "input_language") ?? Detect(reply ? source : instruction);
    var text = reply ? $"({Str(b, "template_id") ?? "client"}) Re: «{Excerpt(source, 80)}»" : $"{Excerpt(instruction, 200)}";
    if (reply && instruction.Length > 0) text += $" — {instruction}";
    if (!reply && b.TryGetProperty("regenerate", out var again) && again.ValueKind == JsonValueKind.True) text += $" (variant {u.UsedToday})";
    if (profile is not null) text += $" — {Excerpt(profile, 60)}";
    if (references.Length > 0) text += $" [{references.Length} reference(s): {Excerpt(references[0], 40)}]";
    var limit = b.TryGetProperty("output_char_limit", out var l) && l.TryGetInt32(out var n) && n == 600 ? 600 : 400;
    text = Excerpt(text, limit);
    object answer = reply
        ? new { reply = text, detected_language = language, usage = Usage(u) }
        : new { text, detected_language = language, usage = Usage(u) };
    generations[key] = (b.GetRawText(), answer);
    return Results.Json(answer);
}

static string Excerpt(string value, int max)
{
    value = string.Join(' ', value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    var runes = value.EnumerateRunes().ToArray();
    return runes.Length <= max ? value : string.Concat(runes.Take(max - 1)) + "…";
}

static string Detect(string text) =>
    text.Any(ch => "әғқңөұүһіӘҒҚҢӨҰҮҺІ".Contains(ch)) ? "kk" : text.Any(ch => ch is >= 'Ѐ' and <= 'ӿ') ? "ru" : "en";

static string Primary(HttpContext c) => c.Request.Headers.AcceptLanguage.ToString().Split(',', '-', ';')[0].Trim() is { Length: > 0 } p ? p : "ru";

// Reads 16-bit PCM out of a RIFF/WAVE file; perSecond counts samples of all channels.
static bool Pcm(byte[] wav, out short[] samples, out int perSecond)
{
    samples = [];
    perSecond = 0;
    if (wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE") return false;
    int channels = 0, bits = 0;
    for (var p = 12; p + 8 <= wav.Length;)
    {
        var id = Encoding.ASCII.GetString(wav, p, 4);
        var size = BitConverter.ToInt32(wav, p + 4);
        p += 8;
        if (size < 0 || size > wav.Length - p) size = wav.Length - p;
        if (id == "fmt " && size >= 16)
            (channels, perSecond, bits) = (BitConverter.ToInt16(wav, p + 2), BitConverter.ToInt32(wav, p + 4), BitConverter.ToInt16(wav, p + 14));
        else if (id == "data")
        {
            samples = MemoryMarshal.Cast<byte, short>(wav.AsSpan(p, size & ~1)).ToArray();
            perSecond *= channels;
            return bits == 16 && perSecond > 0 && samples.Length > 0;
        }
        p += size + (size & 1);
    }
    return false;
}

static string? Str(JsonElement? e, string name) =>
    e is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

static IResult Invalid(HttpContext c, string field, string reason, int? max = null) =>
    Fail(c, 400, "INVALID_REQUEST", new { field, reason, max_characters = max });

static IResult Fail(HttpContext c, int status, string code, object? details = null, int? retryAfter = null)
{
    if (retryAfter is { } seconds) c.Response.Headers.RetryAfter = seconds.ToString(CultureInfo.InvariantCulture);
    return Results.Json(new { error = new { code, details = details ?? new { } } }, statusCode: status);
}

sealed class User(string id, string email)
{
    public string Id { get; } = id;
    public string Email { get; } = email;
    public object? Consent { get; set; }
    public HashSet<string> Installations { get; } = new(StringComparer.Ordinal);
    public DateOnly Day { get; set; }
    public int UsedToday { get; set; }
    public int Month { get; set; }
    public int UsedMonth { get; set; }
}

sealed record Challenge(string Code, DateTimeOffset SentAt, DateTimeOffset ExpiresAt)
{
    public int WrongTries { get; set; }
    public bool Used { get; set; }
}

/// <summary>A token's owner and lifetime; Pair is the other token of the pair, revoked with it.</summary>
sealed record Grant(User User, string DeviceId, DateTimeOffset ExpiresAt, string Pair);
