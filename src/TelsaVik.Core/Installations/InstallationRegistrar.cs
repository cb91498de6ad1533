/*
 * Registers this installation with the backend by posting an app and device description, and
 * remembers the outcome so that repeated calls skip the network. `SyncAsync` runs one call at a
 * time behind a one-slot semaphore. It hashes the request body together with the signed-in user id
 * into a fingerprint, and returns early when that fingerprint was confirmed in the last 24 hours,
 * was rejected with 400 or 409, or falls inside a retry backoff. A 404 marks the endpoint
 * unsupported for the life of the instance. `WaitForSessionAsync` wraps a sync attempt with a time
 * limit and makes a best effort.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TelsaVik.Core.Accounts;
using TelsaVik.Core.Infrastructure;
using TelsaVik.Core.Networking;

namespace TelsaVik.Core.Installations;

public sealed class InstallationRegistrar(
    ApiClient api, AccountStore account,
    IClock? clock = null) : IDisposable
{
    /// <summary>
    /// Only the `Attached` flag of the reply is read.
    /// </summary>
    private sealed class InstallationResponse
    {
        public bool Attached { get; init; }
    }
    private readonly ApiClient api = api;
    private readonly AccountStore account = account;
    /// <summary>
    /// Makes concurrent `SyncAsync` calls run one after another, so the fingerprint, backoff and
    /// confirmation fields are only touched by one call at a time.
    /// </summary>
    private readonly SemaphoreSlim sync = new(1, 1);
    private readonly IClock clock = clock ?? SystemClock.Instance;
    /// <summary>
    /// `blockedFingerprint` holds a body the server refused with 400 or 409. It stays blocked until
    /// the body or account changes, or a caller forces a retry.
    /// </summary>
    private string? confirmedAccount, confirmedFingerprint, blockedFingerprint;
    private DateTimeOffset? confirmedAt, nextAttempt;
    /// <summary>
    /// Set only on a 404 and never cleared in this class, so every later call returns
    /// `Unsupported`, even a forced one.
    /// </summary>
    private bool unsupported;
    public string InstallationId => api.InstallationId;
    /// <summary>
    /// Compares only the account and installation ids. It does not check the fingerprint or how old
    /// the confirmation is.
    /// </summary>
    public bool IsConfirmedForCurrentSession =>
        api.Session is { } session && confirmedAccount == session.UserId
        && session.InstallationId == InstallationId;
    public async Task<InstallationOutcome> SyncAsync(bool force = false, CancellationToken ct = default)
    {
        await sync.WaitAsync(ct).ConfigureAwait(false);
        try
        {
        if (api.Session is not { } session)
            return InstallationOutcome.NotSignedIn;
        // The feature flag is consulted only after the account config has loaded. Before that,
        // registration is attempted.
        if (unsupported || (account.IsConfigLoaded && !account.Config.Feature("installations")))
            return InstallationOutcome.Unsupported;
        var device = api.CurrentDevice();
        var body = new
        {
            installationId = InstallationId,
            platform = AppInfo.Platform,
            appVersion = api.Info.Version,
            build = api.Info.Build,
            osName = "Windows",
            osVersion = api.Info.OsVersion,
            deviceModel = device.Model,
            manufacturer = api.Device.Manufacturer,
            locale = api.Language,
            timeZone = device.Timezone,
            testDevice = false,
        };
        // The user id is appended before hashing, so switching accounts changes the fingerprint
        // even when the body is identical.
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(body, ApiJson.Options) + "|account:" + session.UserId)));
        // `force` bypasses both the blocked body and the backoff window. Without it, a blocked
        // call reports `Failed` and sends nothing.
        if (!force && (fingerprint == blockedFingerprint
            || nextAttempt is { } blockedUntil && blockedUntil > clock.Now))
            return InstallationOutcome.Failed;
        // Example: a body confirmed at 09:00 returns `Unchanged` at 20:00 the same day, and is
        // sent again at 09:01 the next day.
        if (!force && fingerprint == confirmedFingerprint
            && confirmedAt is { } at && clock.Now - at < TimeSpan.FromHours(24))
            return InstallationOutcome.Unchanged;
        try
        {
            var response = await api.SendAsync<InstallationResponse>(new ApiRequest(HttpMethod.Post,
                "/api/v1/installations")
            {
                Body = body,
                Timeout = TimeSpan.FromSeconds(10)
            }, ct).ConfigureAwait(false);
            // The outcome belongs to a specific account/session snapshot.  A
            // registration resuming after logout or account switch must not
            // mutate state or be reported from that previous context.
            if (!response.Attached
                || api.Session?.UserId != session.UserId
                || api.Session?.InstallationId != session.InstallationId)
                return InstallationOutcome.Failed;
            // A success clears any earlier block and backoff, so a later change of body is sent
            // immediately.
            confirmedAccount = session.UserId;
            confirmedFingerprint = fingerprint;
            confirmedAt = clock.Now;
            blockedFingerprint = null;
            nextAttempt = null;
            return InstallationOutcome.Registered;
        }
        catch (ApiException ex) when (ex.Failure != ApiFailure.Cancelled)
        {
            if (ex.Status == (int)HttpStatusCode.NotFound)
            {
                unsupported = true;
                return InstallationOutcome.Unsupported;
            }
            // Only 400 and 409 block this exact body. Other statuses just start a backoff.
            if (ex.Status is (int)HttpStatusCode.BadRequest or (int)HttpStatusCode.Conflict)
                blockedFingerprint = fingerprint;
            // The backoff is at least 60 seconds. A missing or 30-second Retry-After gives 60
            // seconds, and a 120-second one gives 120 seconds.
            nextAttempt = clock.Now + (ex.RetryAfter is null || ex.RetryAfter <= TimeSpan.FromSeconds(60)
                ? TimeSpan.FromSeconds(60) : ex.RetryAfter.Value);
            return InstallationOutcome.Failed;
        }
        } finally { sync.Release(); }
    }
    public async Task WaitForSessionAsync(TimeSpan? max = null, CancellationToken ct = default)
    {
        if (IsConfirmedForCurrentSession) return;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(max ?? TimeSpan.FromSeconds(10));
        // The default limit is 10 seconds and includes the wait for the semaphore. A timeout,
        // whether it arrives as `OperationCanceledException` or as a cancelled `ApiException`, is
        // swallowed only when the caller's own token was not cancelled.
        try { await SyncAsync(false, timeout.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        catch (ApiException ex) when (ex.Failure == ApiFailure.Cancelled && !ct.IsCancellationRequested) { }
    }
    public void Dispose() => sync.Dispose();
}
