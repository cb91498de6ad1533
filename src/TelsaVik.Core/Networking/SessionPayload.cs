/*
 * Data shapes for a sign-in session, the current account (user, plan, usage, legal consent) and
 * server configuration. Property initializers give the values used when a field is not supplied.
 * `SessionPayload` carries tokens plus the same account data as `MeResponse`, and `ToMe` projects
 * it. `UsageDto` derives effective credit and remaining totals, with explicit server values
 * preferred over computed sums.
 */
using System.Text.Json.Serialization;

namespace TelsaVik.Core.Networking;

public sealed class SessionPayload
{
    public required string AccessToken { get; init; }
    public required string RefreshToken { get; init; }
    /// <summary>
    /// 900 is kept when the payload does not set it.
    /// </summary>
    public int ExpiresIn { get; init; } = 900;
    public DateTimeOffset? RefreshExpiresAt { get; init; }
    public string DeviceId { get; init; } = "";
    public required UserDto User { get; init; }
    public SubscriptionDto? Subscription { get; init; }
    public UsageDto? Usage { get; init; }
    public LegalConsentDto? LegalConsent { get; init; }

    /// <summary>
    /// The new object shares the same user, subscription, usage and consent instances.
    /// </summary>
    public MeResponse ToMe() => new()
    {
        User = User,
        Subscription = Subscription,
        Usage = Usage,
        LegalConsent = LegalConsent,
    };
}

public sealed class PlanDto
{
    public string Code { get; init; } = "free";
    public Dictionary<string, string> Name { get; init; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Tries the requested language, then "ru", then "en", skipping blank names. Example: Name
    /// {"en":"Pro"} asked for "kk" gives "Pro", and an empty Name gives the code, "free" by
    /// default.
    /// </summary>
    public string DisplayName(string language) => new[] { language, "ru", "en" }
        .Select(key => Name.GetValueOrDefault(key))
        .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? Code;
}

public sealed class SubscriptionDto
{
    public PlanDto Plan { get; init; } = new();
    public string? Status { get; init; }
}

public sealed class CreditBucketDto
{
    public int Remaining { get; init; }
    public int Total { get; init; }
}

public sealed class UsageDto
{
    public bool Unlimited { get; init; }
    public int DailyLimit { get; init; }
    public int RemainingToday { get; init; }
    public int PurchasedCredits { get; init; }
    public int AdminCredits { get; init; }
    public int? Credits { get; init; }
    public int? RemainingTotal { get; init; }
    public DateTimeOffset? ResetsAt { get; init; }
    public CreditBucketDto? Welcome { get; init; }
    public CreditBucketDto? Pass { get; init; }
    /// <summary>
    /// A present `Credits` wins, even 0. Otherwise purchased 5 plus admin 2 gives 7.
    /// </summary>
    [JsonIgnore] public int EffectiveCredits => Credits ?? PurchasedCredits + AdminCredits;
    /// <summary>
    /// A present `RemainingTotal` wins. Otherwise today's 3, credits 7, welcome 2 and no pass give
    /// 12. `Unlimited` is not considered here.
    /// </summary>
    [JsonIgnore] public int EffectiveRemaining => RemainingTotal ?? (
        RemainingToday + EffectiveCredits + (Welcome?.Remaining ?? 0) + (Pass?.Remaining ?? 0));
}

public sealed class LegalConsentDto
{
    public string TermsVersion { get; init; } = "";
    public string PrivacyVersion { get; init; } = "";
}

public sealed class MeResponse
{
    public required UserDto User { get; init; }
    public SubscriptionDto? Subscription { get; init; }
    /// <summary>
    /// Settable, unlike its siblings, so usage can be replaced on an existing response.
    /// </summary>
    public UsageDto? Usage { get; set; }
    public LegalConsentDto? LegalConsent { get; init; }
}

public sealed class LegalConfig
{
    public string? TermsUrl { get; init; }
    public string? PrivacyUrl { get; init; }
    public string? SupportUrl { get; init; }
    public string? AccountDeletionUrl { get; init; }
    public string TermsVersion { get; init; } = "";
    public string PrivacyVersion { get; init; } = "";
    public string AiProvider { get; init; } = "OpenAI";
}

public sealed class ContextLimits
{
    public int ProfileCharacters { get; init; } = 1500;
    public int ReferenceCharacters { get; init; } = 4000;
    public int References { get; init; } = 8;
    public int ContextBytes { get; init; } = 4096;
    public int InputTokenBudget { get; init; } = 4096;
    public int[] OutputCharacters { get; init; } = [400, 600];
}

public sealed class ServerConfig
{
    public int MaxSourceCharacters { get; init; } = 400;
    public int MaxInstructionLength { get; init; } = 400;
    public Dictionary<string, bool> Features { get; init; } = new(StringComparer.Ordinal);
    public ContextLimits MacContextLimits { get; init; } = new();
    public LegalConfig? Legal { get; init; }
    /// <summary>
    /// A missing key reads as false. For example, the installation registrar treats a loaded config
    /// without "installations" as unsupported.
    /// </summary>
    public bool Feature(string key) => Features.GetValueOrDefault(key);
}
