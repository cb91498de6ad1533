/*
 * Turns reply and compose requests into validated request bodies, posts them to "/reply" or
 * "/compose", and converts the response or failure into a GenerationResult or GenerationException.
 * ReplyAsync and ComposeAsync check text lengths against account limits, BaseBody adds the shared
 * fields and optional context, and GenerateAsync sends the request. GenerateAsync makes up to
 * three attempts, reusing one client_generation_id, and retries only failures that Map classifies
 * as Offline or Server. Before and after each attempt it checks that the session generation and
 * user id captured at the start are still current, so a sign-out or account switch during the call
 * reports SignedOut. A successful result then runs the registration handoff.
 */
using System.Globalization;
using System.Text;
using TelsaVik.Core.Accounts;
using TelsaVik.Core.Infrastructure;
using TelsaVik.Core.Networking;

namespace TelsaVik.Core.Generation;

/// <summary>Requests backend-generated /reply and /compose answers.</summary>
public sealed class Generator
{
    private readonly ApiClient _api;
    private readonly AccountStore _account;
    private readonly Installations.InstallationRegistrar _registrar;
    /// <summary>
    /// Waits between retry attempts. It defaults to Task.Delay when the constructor receives null,
    /// so a caller can supply an instant delay.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Server response shape. Output is read from Reply first, then from Text.
    /// </summary>
    private sealed class Response
    {
        public string? Reply { get; init; }
        public string? Text { get; init; }
        public string? DetectedLanguage { get; init; }
        public UsageResponse? Usage { get; init; }
    }
    /// <summary>
    /// Accepted only in two forms: Limited false with all five quota fields present and consistent,
    /// or no quota fields at all.
    /// </summary>
    private sealed class UsageResponse
    {
        public bool Limited { get; init; }
        public int? DailyLimit { get; init; }
        public int? DailyRemaining { get; init; }
        public DateTimeOffset? ResetsAt { get; init; }
        public int? MonthlyLimit { get; init; }
        public int? MonthlyRemaining { get; init; }
    }
    public Generator(ApiClient api, AccountStore account, Installations.InstallationRegistrar registrar, Func<TimeSpan, CancellationToken, Task>? delay = null)
    { _api = api; _account = account; _registrar = registrar; _delay = delay ?? Task.Delay; }

    /// <summary>Generates a reply to the given source text.</summary>
    public Task<GenerationResult> ReplyAsync(string sourceText, Recipient recipient, string? instruction,
        string? inputLanguage, string? idempotencyKey, GenerationOptions options, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sourceText);
        // The trimmed text is measured but the untrimmed text is sent. Length is counted in runes,
        // so "hi 👋" counts as 4, not 5 UTF-16 chars.
        ValidateText(sourceText.Trim(), _account.Config.MaxSourceCharacters, GenerationErrorKind.SourceTooLong);
        var body = BaseBody(options, inputLanguage);
        body["source_text"] = sourceText;
        body["template_id"] = RecipientWire.ToWire(recipient);
        // A blank instruction is omitted; otherwise its trimmed form is validated and sent.
        if (!string.IsNullOrWhiteSpace(instruction))
        {
            ValidateText(instruction.Trim(), _account.Config.MaxInstructionLength, GenerationErrorKind.InstructionTooLong);
            body["instruction"] = instruction.Trim();
        }
        return GenerateAsync("reply", body, idempotencyKey, ct);
    }

    /// <summary>Generates a composed message from an instruction.</summary>
    public Task<GenerationResult> ComposeAsync(string? instruction, bool regenerate, string? inputLanguage,
        string? idempotencyKey, GenerationOptions options, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        instruction = instruction.Trim();
        // A whitespace-only instruction becomes InstructionMissing rather than an argument error.
        if (instruction.Length == 0) throw new GenerationException(GenerationErrorKind.InstructionMissing);
        ValidateText(instruction, _account.Config.MaxInstructionLength, GenerationErrorKind.InstructionTooLong);
        var body = BaseBody(options, inputLanguage);
        body["instruction"] = instruction;
        body["regenerate"] = regenerate;
        return GenerateAsync("compose", body, idempotencyKey, ct);
    }

    /// <summary>Builds the fields common to both generation modes.</summary>
    private Dictionary<string, object?> BaseBody(GenerationOptions options, string? inputLanguage)
    {
        ArgumentNullException.ThrowIfNull(options);
        var body = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["language"] = _api.Language,
            ["platform"] = AppInfo.Platform,
            ["app_version"] = _api.Info.Version,
        };
        // input_language is sent only with the sender_profile feature and only when normalization
        // yields a value.
        if (_account.Config.Feature("sender_profile"))
        {
            var normalized = ApiClient.NormalizeLanguage(inputLanguage);
            if (normalized is not null) body["input_language"] = normalized;
        }
        var context = options.Context;
        // The null-conditional with == true treats a null context as having no material.
        var hasMaterial = !string.IsNullOrWhiteSpace(context?.Profile) || context?.References.Any(value => !string.IsNullOrWhiteSpace(value)) == true;
        // Context material and the 600-character output limit both require the desktop context
        // feature. This check runs before the size checks, so oversized material without the
        // feature reports ContextUnavailable.
        if (hasMaterial || options.OutputCharacterLimit is 600)
        {
            if (!_account.Config.Feature("desktop_context_generation")) throw new GenerationException(GenerationErrorKind.ContextUnavailable);
        }
        if (hasMaterial)
        {
            var limits = _account.Config.MacContextLimits;
            // Blank references are dropped before counting, so ["a", " ", "b"] counts and sends 2
            // references.
            var references = context!.References.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray();
            var profile = string.IsNullOrWhiteSpace(context.Profile) ? null : context.Profile;
            var profileLength = profile?.EnumerateRunes().Count() ?? 0;
            var referenceLength = references.Sum(value => value.EnumerateRunes().Count());
            // Bytes are counted apart from runes: "é" is one rune but two UTF-8 bytes, so
            // ContextBytes can trip while the character limits still pass.
            var serializedBytes = (profile is null ? 0 : Encoding.UTF8.GetByteCount(profile)) + references.Sum(Encoding.UTF8.GetByteCount);
            if (profileLength > limits.ProfileCharacters || references.Length > limits.References
                || referenceLength > limits.ReferenceCharacters || serializedBytes > limits.ContextBytes)
                throw new GenerationException(GenerationErrorKind.ContextTooLarge);
            // The context object omits a missing profile or an empty reference list.
            var material = new Dictionary<string, object?>(StringComparer.Ordinal);
            if (profile is not null) material["profile"] = profile;
            if (references.Length > 0) material["references"] = references;
            body["context"] = material;
        }
        // null and 400 add nothing to the body, 600 is sent, and any other value is rejected.
        if (options.OutputCharacterLimit == 600) body["output_char_limit"] = 600;
        else if (options.OutputCharacterLimit is not null and not 400)
            throw new ArgumentOutOfRangeException(nameof(options));
        return body;
    }
    /// <summary>
    /// The maximum is attached as Limit so callers can show the allowed length.
    /// </summary>
    private static void ValidateText(string text, int maximum, GenerationErrorKind kind)
    { if (text.EnumerateRunes().Count() > maximum) throw new GenerationException(kind) { Limit = maximum }; }

    /// <summary>Posts one generation, retrying transient failures twice with the same generation id.</summary>
    private async Task<GenerationResult> GenerateAsync(string mode, Dictionary<string, object?> body, string? key, CancellationToken ct)
    {
        // The same id is used for every attempt in this call. The caller's key is used when given,
        // otherwise a new GUID.
        body["client_generation_id"] = string.IsNullOrEmpty(key) ? Guid.NewGuid().ToString() : key;
        // Snapshot compared by RequireCurrentSession throughout the loop.
        var generation = _api.SessionGeneration;
        var userId = _api.Session?.UserId;
        ApiException? transient = null;
        // Attempts 0, 1 and 2, so three tries in all.
        for (var attempt = 0; attempt <= 2; attempt++)
        {
            RequireCurrentSession(generation, userId, ct);
            try
            {
                var response = await _api.SendAsync<Response>(new ApiRequest(HttpMethod.Post, "/" + mode) { Body = body }, ct).ConfigureAwait(false);
                // A missing session is raised as an ApiException so the catch below maps it like
                // any other transport failure.
                var session = _api.Session ?? throw new ApiException(ApiFailure.SignedOut, null, null, null);
                RequireCurrentSession(generation, userId, ct);
                var output = response.Reply ?? response.Text;
                // GenerationExceptions raised in this block are not ApiExceptions, so they escape
                // the catch without a retry.
                if (output is null) throw new GenerationException(GenerationErrorKind.AiUnavailable);
                GenerationUsage? usage = null;
                // Example: daily 20 with daily remaining 21 fails the range check and reports
                // Server.
                if (response.Usage is { Limited: false } quota)
                {
                    if (quota.DailyLimit is not { } daily || quota.DailyRemaining is not { } dailyRemaining || quota.ResetsAt is null
                        || quota.MonthlyLimit is not { } monthly || quota.MonthlyRemaining is not { } monthlyRemaining
                        || dailyRemaining < 0 || monthlyRemaining < 0 || dailyRemaining > daily || monthlyRemaining > monthly) throw new GenerationException(GenerationErrorKind.Server);
                    usage = new GenerationUsage(daily, dailyRemaining, monthly, monthlyRemaining, quota.ResetsAt.Value);
                }
                else if (response.Usage is not null && (response.Usage.DailyLimit is not null || response.Usage.DailyRemaining is not null || response.Usage.ResetsAt is not null
                    || response.Usage.MonthlyLimit is not null || response.Usage.MonthlyRemaining is not null)) throw new GenerationException(GenerationErrorKind.Server);
                // Checked again so the handoff runs only for the session that started the call.
                RequireCurrentSession(generation, userId, ct);
                // This call is inside the try, so an ApiException from it is mapped and can lead
                // to another attempt like a failed post.
                await RegistrationHandoff.AfterAuthenticatedSuccessAsync(_api, _registrar, _account, session, ct).ConfigureAwait(false);
                return new GenerationResult(output, response.DetectedLanguage, usage);
            }
            catch (ApiException exception) when (exception.Failure != ApiFailure.Cancelled)
            {
                var mapped = Map(exception);
                transient = mapped.Kind is GenerationErrorKind.Offline or GenerationErrorKind.Server ? exception : null;
                if (transient is null) throw mapped;
            }
            // No wait follows the last attempt; earlier waits are 0.5 s, then 1 s.
            if (attempt == 2) break;
            await _delay(TimeSpan.FromSeconds(0.5 * (attempt + 1)), ct).ConfigureAwait(false);
        }
        // transient is set here because the loop only reaches this point after a retried failure.
        throw Map(transient!);
    }
    private void RequireCurrentSession(long generation, string? userId, CancellationToken ct)
    {
        // Cancellation surfaces as an ApiException, which the retry loop passes on unmapped and
        // unretried.
        if (ct.IsCancellationRequested) throw new ApiException(ApiFailure.Cancelled, null, null, null);
        // A changed generation or user id means the session in use is no longer the one the
        // request began with.
        if (_api.SessionGeneration != generation || _api.Session?.UserId != userId) throw new GenerationException(GenerationErrorKind.SignedOut);
    }

    /// <summary>Translates server and transport failures into the public category without losing structured details.</summary>
    public static GenerationException Map(ApiException ex)
    {
        ArgumentNullException.ThrowIfNull(ex);
        // Read once and used by the INVALID_REQUEST case below.
        var field = ex.DetailString("field");
        GenerationErrorKind kind;
        switch (ex.Code)
        {
            case "UNAUTHORIZED" or "TOKEN_EXPIRED": kind = GenerationErrorKind.SignedOut; break;
            case "CONSENT_REQUIRED": kind = GenerationErrorKind.ConsentRequired; break;
            case "ACCOUNT_DISABLED": kind = GenerationErrorKind.AccountDisabled; break;
            case "PRO_DEVICE_LIMIT_REACHED": kind = GenerationErrorKind.ProDeviceLimit; break;
            case "PRO_DEVICE_IDENTITY_REQUIRED": kind = GenerationErrorKind.ProDeviceIdentity; break;
            case "PRO_DEVICE_REVOKED": kind = GenerationErrorKind.ProDeviceRevoked; break;
            // Payment, daily, monthly and subscription codes all become LimitReached.
            case "PAYMENT_REQUIRED" or "DAILY_LIMIT_REACHED" or "MONTHLY_LIMIT_REACHED" or "SUBSCRIPTION_EXPIRED": kind = GenerationErrorKind.LimitReached; break;
            case "RATE_LIMITED": kind = GenerationErrorKind.RateLimited; break;
            case "AI_TIMEOUT" or "AI_PROVIDER_UNAVAILABLE" or "AI_EMPTY_RESPONSE": kind = GenerationErrorKind.AiUnavailable; break;
            case "AI_OUTPUT_LIMIT_EXCEEDED": kind = GenerationErrorKind.OutputTooLong; break;
            case "INVALID_REQUEST":
                // The field detail decides the kind. For instruction, a max_characters detail
                // means too long and its absence means missing.
                if (field == "source_text") kind = GenerationErrorKind.SourceTooLong;
                else if (field == "instruction") kind = ex.DetailInt("max_characters") is null ? GenerationErrorKind.InstructionMissing : GenerationErrorKind.InstructionTooLong;
                else if (field is "context" or "context.profile" or "context.references") kind = ex.DetailString("reason") is "feature unavailable" or "requires an authenticated macOS session" or "requires an authenticated desktop session" ? GenerationErrorKind.ContextUnavailable : GenerationErrorKind.ContextTooLarge;
                else kind = GenerationErrorKind.Server;
                break;
            // Unknown codes fall back to the transport category, so an Offline failure stays
            // Offline and can be retried.
            default: kind = ex.Failure == ApiFailure.SignedOut ? GenerationErrorKind.SignedOut : ex.Failure == ApiFailure.Offline ? GenerationErrorKind.Offline : GenerationErrorKind.Server; break;
        }
        // A resets_at without an offset is read as UTC, and an unparseable value gives null.
        // KeySpent is true only for CONFLICT with reason "used".
        return new GenerationException(kind, ex) { Limit = ex.DetailInt("max_characters"), RetryAfter = ex.RetryAfter,
            ResetsAt = DateTimeOffset.TryParse(ex.DetailString("resets_at"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var resetsAt) ? resetsAt : null,
            ServerCode = ex.Code, KeySpent = ex.Code == "CONFLICT" && ex.DetailString("reason") == "used" };
    }
}
