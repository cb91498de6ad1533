/*
 * Defines the data passed to and from an HTTP API client: a request description with per-request
 * options, an exception carrying failure details, and records for session tokens, devices and
 * session events. ApiException turns server-sent detail values into strings or integers and
 * recognizes an expired session.
 */
using System.Globalization;
using System.Text.Json;

namespace TelsaVik.Core.Networking;

public sealed record ApiRequest(
    HttpMethod Method,
    string Path)
{
    public object? Body { get; init; }
    public Func<HttpContent>? ContentFactory { get; init; }
    public bool Authenticated { get; init; } = true;
    /// <summary>
    /// Nullable, so null leaves the choice unset, distinct from an explicit true or false.
    /// </summary>
    public bool? SendInstallationId { get; init; }
    public string? IdempotencyKey { get; init; }
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(30);
}

public sealed class ApiException : Exception
{
    public ApiException(
        ApiFailure failure,
        int? status = null,
        string? code = null,
        Exception? innerException = null)
        : base(code ?? failure.ToString(), innerException)
    {
        Failure = failure;
        Status = status;
        Code = code;
    }

    public ApiFailure Failure { get; }
    public int? Status { get; }
    public string? Code { get; }
    public IReadOnlyDictionary<string, JsonElement> Details { get; init; } =
        new Dictionary<string, JsonElement>();
    public TimeSpan? RetryAfter { get; init; }
    public bool MaybeDelivered { get; init; }
    public string? RequestId { get; init; }

    public string? DetailString(string key)
    {
        // A string element yields its raw text, while any other kind yields its JSON text, so the
        // number 5 becomes "5"; a missing key gives null.
        return Details.TryGetValue(key, out var value)
            ? value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString()
            : null;
    }

    public int? DetailInt(string key)
    {
        // Parses the DetailString result with the invariant culture, so 42 or "42" both give 42,
        // while a missing key or text such as "4.5" gives null.
        return int.TryParse(DetailString(key), CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    public bool IsExpiredSession => Failure == ApiFailure.Server &&
                                    Status == 401 &&
                                    Code is "UNAUTHORIZED" or "TOKEN_EXPIRED";
}

public sealed record SessionTokens(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset AccessExpiresAt,
    DateTimeOffset? RefreshExpiresAt,
    string DeviceId,
    string UserId,
    string? Email,
    string InstallationId)
{
    /// <summary>
    /// True once fewer than 60 seconds remain, and also after expiry; with expiry at 12:00:30 and
    /// now at 12:00:00, 30 seconds remain, so it returns true.
    /// </summary>
    public bool NeedsRefresh(DateTimeOffset now) =>
        AccessExpiresAt - now < TimeSpan.FromSeconds(60);
}

public sealed record DeviceDescriptor(
    string InstallationId,
    string DeviceId,
    string Platform,
    string AppVersion,
    string OsVersion,
    string Model,
    string Locale,
    string Timezone);

public sealed record DeviceMetadata(
    string Model = "",
    string Manufacturer = "",
    string? Timezone = null);

public sealed class UserDto
{
    public required string Id { get; init; }
    public string? Email { get; init; }
}

public sealed record SessionEvent(
    SessionPayload? Payload = null,
    SignOutReason? SignOutReason = null,
    long? Generation = null);
