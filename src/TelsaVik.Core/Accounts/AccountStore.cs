/*
 * Caches the signed-in account's profile, its usage and the server config behind one lock, and
 * tracks a pending website payment. Writes go through the Locked helpers while holding stateGate,
 * and several revision counters let a slow request drop its result when a newer write, a newer
 * request or a session switch got there first. Session switches reported by the ApiClient arrive
 * through OnSessionChanged. PlansUriAsync records a baseline snapshot of the account before a
 * payment. RefreshForForegroundAsync then arms a deadline and starts a background loop that
 * re-fetches the profile until credits, unlimited status or the subscription change, or the window
 * runs out.
 */
using System.Text.Json;
using TelsaVik.Core.Networking;
using TelsaVik.Core.Infrastructure;

namespace TelsaVik.Core.Accounts;

public sealed class AccountStore : IDisposable
{
    /// <summary>
    /// The store polls for a payment result for this long after the first foreground refresh; with
    /// the 3 second interval below that allows at most 40 polls.
    /// </summary>
    private static readonly TimeSpan PaymentWindow = TimeSpan.FromSeconds(120);
    private static readonly TimeSpan PaymentInterval = TimeSpan.FromSeconds(3);
    private readonly ApiClient api;
    private readonly IClock clock;
    /// <summary>
    /// Awaited between payment polls with the run's cancellation token; defaults to Task.Delay.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> paymentDelay;
    private ServerConfig config = new();
    private DateTimeOffset? configLoaded;
    private DateTimeOffset? meLoaded;
    private MeResponse? me;
    private bool consentSaving;
    private readonly Lock stateGate = new();
    private bool disposed;
    /// <summary>
    /// Bumped on every change to the profile and on dispose; callers capture it before a request so
    /// they can detect any write made while the request was in flight.
    /// </summary>
    private long stateRevision;
    /// <summary>
    /// Only the newest profile request may apply its response; an older one sees a higher value
    /// here and discards its result.
    /// </summary>
    private long meRequestRevision;
    private long configRequestRevision;
    /// <summary>
    /// Identifies the current payment run or handoff; CancelPaymentLocked and the end of a run bump
    /// it, so any loop or handoff holding an older value stops.
    /// </summary>
    private long paymentRevision;
    /// <summary>
    /// The newest session generation already applied; events carrying an older generation are
    /// ignored.
    /// </summary>
    private long observedSessionGeneration;
    private PaymentReturn? paymentReturn;
    private CancellationTokenSource? paymentCancellation;
    private Task? paymentRefreshTask;

    public AccountStore(ApiClient api, IClock? clock = null, Func<TimeSpan, CancellationToken, Task>? paymentDelay = null)
    {
        ArgumentNullException.ThrowIfNull(api);
        this.api = api; this.clock = clock ?? SystemClock.Instance;
        this.paymentDelay = paymentDelay ?? Task.Delay;
        // Seeded from the client so that the first session event can be compared against the
        // generation that was current at construction.
        observedSessionGeneration = api.SessionGeneration;
        api.SessionChanged += OnSessionChanged;
    }

    public ServerConfig Config { get { lock (stateGate) { return config; } } }
    public MeResponse? Me { get { lock (stateGate) { return me; } } }
    /// <summary>
    /// Null rather than false while no profile is loaded.
    /// </summary>
    public bool? HasConsent => Me is { } current ? current.LegalConsent is not null : null;
    public bool IsConfigLoaded { get { lock (stateGate) { return configLoaded.HasValue; } } }
    public bool IsConsentSaving { get { lock (stateGate) { return consentSaving; } } }
    public Task? PaymentRefreshTask { get { lock (stateGate) { return paymentRefreshTask; } } }
    public bool IsWebsitePaymentPending { get { lock (stateGate) { return paymentReturn is not null; } } }
    public long SessionGeneration => api.SessionGeneration;

    public long StateRevision { get { lock (stateGate) { return stateRevision; } } }
    public BalanceSummary? Balance
    {
        get
        {
            // Reads Me once so that every field comes from the same snapshot; without a
            // subscription the plan code falls back to "free" and the display name to empty.
            var me = Me; var u = me?.Usage; if (u is null) return null;
            return new BalanceSummary(me?.Subscription?.Plan.Code ?? "free", me?.Subscription?.Plan.DisplayName(api.Language) ?? "",
                u.Unlimited, u.EffectiveRemaining, u.RemainingToday, u.DailyLimit, u.Welcome?.Remaining, u.Welcome?.Total,
                u.EffectiveCredits, u.ResetsAt);
        }
    }

    public event EventHandler? Changed;
    public event EventHandler<string?>? AccountChanged;

    private void OnSessionChanged(object? sender, SessionEvent e)
    {
        var current = api.Session;
        var generation = api.SessionGeneration;

        // An event is stale if the client has already moved to another generation.
        if (e.Generation is { } g && g != generation) return;

        // A sign-in payload applies only if it still matches the client's current token and user;
        // otherwise a later session has replaced it.
        if (e.Payload is { } payload && (current is null
                || payload.AccessToken != current.AccessToken
                || payload.User.Id != current.UserId))
        {
            return;
        }

        // A sign-out event is ignored if a session exists again by the time it is handled.
        if (e.Payload is null && current is not null)
            return;

        string? previous;
        string? next;

        lock (stateGate)
        {
            if (disposed || generation < observedSessionGeneration)
                return;

            previous = me?.User.Id;
            // A new generation ends payment tracking even when the user stays the same.
            if (generation != observedSessionGeneration)
                CancelPaymentLocked();

            observedSessionGeneration = generation;

            if (e.Payload is { } p)
                ApplyMeLocked(p.ToMe());
            else
                ClearLocked();

            next = me?.User.Id;
        }

        // Raised outside the lock, so handlers may call back into the store.
        Notify(previous, next);
    }

    public void Apply(MeResponse value)
    {
        ArgumentNullException.ThrowIfNull(value);
        string? previous;
        lock (stateGate)
        {
            if (disposed) return;
            previous = me?.User.Id;
            ApplyMeLocked(value);
        }
        Notify(previous, value.User.Id);
    }

    /// <summary>
    /// Switching to a different user drops payment tracking that belonged to the previous user.
    /// Every fresh profile is also checked for a payment having arrived.
    /// </summary>
    private void ApplyMeLocked(MeResponse value)
    {
        if (me?.User.Id != value.User.Id)
            CancelPaymentLocked();
        stateRevision++;
        me = value; meLoaded = clock.Now;
        StopCompletedPaymentLocked();
    }

    public void Apply(UsageDto usage)
    {
        ArgumentNullException.ThrowIfNull(usage);
        // A usage-only update is ignored while no profile is loaded and does not reset meLoaded.
        // Only Changed is raised because the user cannot change here.
        lock (stateGate) { if (disposed || me is null) return; stateRevision++; me = new MeResponse { User = me.User, Subscription = me.Subscription, Usage = usage, LegalConsent = me.LegalConsent }; StopCompletedPaymentLocked(); }
        Changed?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Conditional form of Apply(UsageDto): the caller passes the generation, user and
    /// StateRevision it captured before its request. For example, if it read revision 7 and a
    /// profile refresh has since applied (revision 8), the usage is dropped and false is returned.
    /// </summary>
    public bool TryApplyUsage(UsageDto usage, long expectedSessionGeneration, string expectedUserId, long expectedStateRevision)
    {
        ArgumentNullException.ThrowIfNull(usage);
        var generation = api.SessionGeneration;
        var user = api.Session?.UserId;
        lock (stateGate)
        {
            if (disposed || generation != expectedSessionGeneration || user != expectedUserId
                || stateRevision != expectedStateRevision || me?.User.Id != expectedUserId)
                return false;
            stateRevision++;
            me = new MeResponse { User = me.User, Subscription = me.Subscription, Usage = usage, LegalConsent = me.LegalConsent };
            StopCompletedPaymentLocked();
        }
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }
    public void Clear()
    {
        string? previous;
        lock (stateGate)
        {
            if (disposed) return;
            previous = me?.User.Id;
            ClearLocked();
        }
        Notify(previous, null);
    }

    /// <summary>
    /// Clearing also ends any payment tracking.
    /// </summary>
    private void ClearLocked()
    {
        CancelPaymentLocked();
        stateRevision++;
        me = null; meLoaded = null;
    }

    /// <summary>
    /// AccountChanged is raised only when the user id differs; Changed is raised every time.
    /// </summary>
    private void Notify(string? previous, string? current)
    {
        if (previous != current)
            AccountChanged?.Invoke(this, current);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The default maximum age is 5 minutes, and a zero or negative maxAge forces a fetch; with the
    /// default, config loaded 3 minutes ago is reused.
    /// </summary>
    public async Task RefreshConfigAsync(TimeSpan? maxAge = null, CancellationToken ct = default)
    {
        long request;
        lock (stateGate)
        {
            var limit = maxAge ?? TimeSpan.FromMinutes(5);
            if (disposed || (configLoaded.HasValue && limit > TimeSpan.Zero && clock.Now - configLoaded.Value < limit))
                return;
            // Only the newest request may store its result.
            request = ++configRequestRevision;
        }
        // An ApiException other than cancellation is swallowed and the previous config stays,
        // which is a new ServerConfig if none was ever loaded; cancellation still propagates.
        try
        {
            var loaded = await api.SendAsync<ServerConfig>(new(HttpMethod.Get, "/api/v1/config") { Authenticated = false }, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            lock (stateGate)
            {
                if (disposed || request != configRequestRevision) return;
                config = loaded; configLoaded = clock.Now;
            }
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (ApiException ex) when (ex.Failure != ApiFailure.Cancelled) { /* compatibility defaults fail closed */ }
    }

    /// <summary>
    /// Unlike config, a null maxAge always fetches, because the cache is reused only for a positive
    /// maxAge; for example, maxAge 30 s with the profile loaded 10 s ago returns without a request.
    /// </summary>
    public async Task RefreshMeAsync(TimeSpan? maxAge = null, CancellationToken ct = default)
    {
        // The session and generation are captured before the request so the response can be
        // checked against them afterwards.
        var expected = api.Session; var sessionGeneration = api.SessionGeneration;
        if (expected is null) return;
        long revision, request;
        lock (stateGate)
        {
            // An exact zero maxAge is an explicit forced validation.
            if (disposed || (meLoaded.HasValue && maxAge is { } limit && limit > TimeSpan.Zero && clock.Now - meLoaded.Value < limit))
                return;
            revision = stateRevision;
            request = ++meRequestRevision;
        }
        var value = await api.SendAsync<MeResponse>(new(HttpMethod.Get, "/api/v1/me"), ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        var currentSession = api.Session; var currentGeneration = api.SessionGeneration;
        string? previous;
        lock (stateGate)
        {
            // The response is dropped if any profile write, newer request or session change
            // happened during the request.
            if (disposed || revision != stateRevision || request != meRequestRevision || currentGeneration != sessionGeneration || currentSession?.UserId != expected.UserId)
                return;
            // A response for another user while the session is unchanged is treated as invalid
            // rather than applied.
            if (value.User.Id != expected.UserId) throw new ApiException(ApiFailure.InvalidResponse);
            previous = me?.User.Id;
            ApplyMeLocked(value);
        }
        Notify(previous, value.User.Id);
    }

    /// <summary>
    /// With a pending payment the refresh is always forced. Without one a null maxAge becomes zero,
    /// which is also forced. Failures other than cancellation keep the cached state, and payment
    /// polling is then resumed.
    /// </summary>
    public async Task RefreshForForegroundAsync(TimeSpan? maxAge = null, CancellationToken ct = default)
    {
        var hadPayment = false;
        lock (stateGate)
        {
            if (disposed) return;
            hadPayment = paymentReturn is not null;
            if (paymentReturn is { } pending && pending.Deadline is null)
                // Arm the payment window only after this post-return refresh actually starts.
                paymentReturn = pending with { Deadline = clock.Now.Add(PaymentWindow) };
        }
        try { await RefreshMeAsync(hadPayment ? TimeSpan.Zero : maxAge ?? TimeSpan.Zero, ct).ConfigureAwait(false); }
        catch (ApiException ex) when (ex.Failure != ApiFailure.Cancelled) { /* keep cached state */ }
        ct.ThrowIfCancellationRequested();
        ResumePaymentRefresh();
    }

    /// <summary>
    /// Starts the polling loop only for a payment whose deadline is armed. It ends tracking instead
    /// if the payment has already shown up or the deadline has passed. At most one loop runs at a
    /// time.
    /// </summary>
    private void ResumePaymentRefresh()
    {
        TaskCompletionSource? start = null;
        lock (stateGate)
        {
            if (disposed || paymentReturn is not { Deadline: { } deadline } pending)
                return;
            if (PaymentHasArrivedLocked(pending) || clock.Now >= deadline)
            {
                CancelPaymentLocked();
                return;
            }
            if (paymentRefreshTask is not null)
                return;
            var cancellation = new CancellationTokenSource();
            paymentCancellation = cancellation;
            // The loop waits on this task, so it cannot start until paymentRefreshTask is stored
            // and the lock is released. RunContinuationsAsynchronously keeps SetResult from
            // running the loop inline.
            start = new(TaskCreationOptions.RunContinuationsAsynchronously);
            paymentRefreshTask = RunPaymentRefreshAsync(pending, paymentRevision, cancellation, start.Task);
        }
        start.SetResult();
    }

    private async Task RunPaymentRefreshAsync(PaymentReturn pending, long run, CancellationTokenSource cancellation, Task start)
    {
        try
        {
            await start.ConfigureAwait(false);
            // 120 s / 3 s gives at most 40 iterations; the deadline normally ends the loop
            // earlier.
            for (var attempt = 0; attempt < (int)(PaymentWindow.Ticks / PaymentInterval.Ticks); attempt++)
            {
                TimeSpan delay;
                lock (stateGate)
                {
                    if (!IsPaymentCurrentLocked(pending, run) ||
                        pending.Deadline is not { } deadline || clock.Now >= deadline)
                        return;
                    var remaining = deadline - clock.Now;
                    // The last wait is shortened to what is left, for example 2 s when only 2 s
                    // remain before the deadline.
                    delay = remaining < PaymentInterval ? remaining : PaymentInterval;
                }
                await paymentDelay(delay, cancellation.Token).ConfigureAwait(false);
                cancellation.Token.ThrowIfCancellationRequested();
                lock (stateGate)
                {
                    // Uses > rather than >=, so a poll that wakes exactly at the deadline still
                    // refreshes once.
                    if (!IsPaymentCurrentLocked(pending, run) ||
                        pending.Deadline is not { } deadline || clock.Now > deadline)
                        return;
                }
                try { await RefreshMeAsync(TimeSpan.Zero, cancellation.Token).ConfigureAwait(false); }
                catch (ApiException ex) when (ex.Failure != ApiFailure.Cancelled)
                {
                    /* Transient refresh errors keep the cached state. */
                }
                lock (stateGate)
                {
                    // Once the payment has shown up, returning lets the finally block clear the
                    // tracking state.
                    if (!IsPaymentCurrentLocked(pending, run) || PaymentHasArrivedLocked(pending))
                        return;
                }
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return;
        }
        catch (ApiException ex) when (ex.Failure == ApiFailure.Cancelled)
        {
            return;
        }
        finally
        {
            lock (stateGate)
            {
                // Clears state only if this run is still current; after a cancel,
                // CancelPaymentLocked has already bumped paymentRevision and a newer handoff must
                // be left alone.
                if (paymentRevision == run)
                {
                    paymentRefreshTask = null;
                    paymentCancellation = null;
                    paymentReturn = null;
                    paymentRevision++;
                }
            }
            // The loop owns its token source and disposes it; CancelPaymentLocked only cancels it
            // and drops the reference.
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// A run is current only while it has not been superseded, a payment is pending, and the loaded
    /// user is still the one who paid.
    /// </summary>
    private bool IsPaymentCurrentLocked(PaymentReturn pending, long run)
        => !disposed && paymentRevision == run && paymentReturn is not null && me?.User.Id == pending.UserId;

    /// <summary>
    /// A payment counts as arrived when effective credits exceed the baseline (for example 5 before
    /// and 25 now), when the account has become unlimited, or when the subscription signature
    /// differs from the baseline.
    /// </summary>
    private bool PaymentHasArrivedLocked(PaymentReturn pending)
    {
        var credits = me?.Usage?.EffectiveCredits;
        return (credits ?? 0) > pending.Credits
            || (!pending.Unlimited && me?.Usage?.Unlimited == true)
            || SubscriptionSignature(me?.Subscription) != pending.Subscription;
    }

    private void StopCompletedPaymentLocked()
    {
        if (paymentReturn is { } pending && PaymentHasArrivedLocked(pending))
            CancelPaymentLocked();
    }

    public void CancelWebsitePaymentRefresh() { lock (stateGate) CancelPaymentLocked(); }
    /// <summary>
    /// Bumping paymentRevision invalidates both a running loop and a handoff still awaiting its
    /// response in PlansUriAsync.
    /// </summary>
    private void CancelPaymentLocked()
    {
        paymentRevision++;
        paymentCancellation?.Cancel();
        paymentCancellation = null;
        paymentRefreshTask = null;
        paymentReturn = null;
    }

    /// <summary>
    /// Only one save runs at a time; a call made while one is running returns at once. It throws
    /// SignedOut if there is no session. It posts the versions from the cached config, using empty
    /// strings when legal data is missing, then re-fetches the profile and requires it to report
    /// consent.
    /// </summary>
    public async Task AcceptConsentAsync(CancellationToken ct = default)
    {
        long expectedGeneration;
        string expectedUserId;
        lock (stateGate)
        {
            if (disposed || consentSaving) return;
            expectedGeneration = api.SessionGeneration;
            expectedUserId = api.Session?.UserId ?? throw new ApiException(ApiFailure.SignedOut);
            consentSaving = true;
            Changed?.Invoke(this, EventArgs.Empty);
        }
        // The finally block resets consentSaving and raises Changed whether or not the save
        // succeeded.
        try
        {
            var session = api.Session;
            if (session?.UserId != expectedUserId)
                throw new ApiException(ApiFailure.SignedOut);

            var legal = Config.Legal;
            // The expected generation is passed with the request so that it is tied to the session
            // that started the save.
            await api.SendAsync(new ApiRequest(HttpMethod.Post, "/api/v1/legal-consent")
            {
                Body = new { termsVersion = legal?.TermsVersion ?? "", privacyVersion = legal?.PrivacyVersion ?? "" }
            }, expectedGeneration, ct).ConfigureAwait(false);
            RequireConsentSession(expectedGeneration, expectedUserId, ct);
            meLoaded = null;
            await RefreshMeAsync(ct: ct).ConfigureAwait(false);
            if (me?.LegalConsent is null) throw new ApiException(ApiFailure.InvalidResponse);
        }
        finally { lock (stateGate) { consentSaving = false; Changed?.Invoke(this, EventArgs.Empty); } }
    }

    /// <summary>
    /// Cancellation is reported as ApiException Cancelled, and a changed generation or user as
    /// SignedOut.
    /// </summary>
    private void RequireConsentSession(long expectedGeneration, string expectedUserId, CancellationToken ct)
    {
        if (ct.IsCancellationRequested)
            throw new ApiException(ApiFailure.Cancelled);
        if (api.SessionGeneration != expectedGeneration || api.Session?.UserId != expectedUserId)
            throw new ApiException(ApiFailure.SignedOut);
    }

    /// <summary>
    /// Without a session the plain payment page is returned. Otherwise the profile is loaded if
    /// needed, a handoff URL is requested for the current user, and a baseline of credits,
    /// unlimited status and subscription is recorded for later polling.
    /// </summary>
    public async Task<Uri> PlansUriAsync(CancellationToken ct = default)
    {
        var fallback = api.WebsiteUri(WebsitePaths.Payment);
        var expected = api.Session;
        var sessionGeneration = api.SessionGeneration;
        if (expected is null) return fallback;
        if (Me is null)
        {
            try { await RefreshMeAsync(ct: ct).ConfigureAwait(false); }
            catch (ApiException ex) when (ex.Failure != ApiFailure.Cancelled)
            { throw new PaymentHandoffException(PaymentHandoffFailure.Unavailable, ex); }
        }
        if (api.SessionGeneration != sessionGeneration || api.Session?.UserId != expected.UserId || Me?.User.Id != expected.UserId)
            throw new PaymentHandoffException(PaymentHandoffFailure.AccountChanged);
        long request;
        lock (stateGate)
        {
            if (disposed) throw new PaymentHandoffException(PaymentHandoffFailure.Unavailable);
            // Any earlier payment tracking ends here; the resulting paymentRevision identifies
            // this handoff.
            CancelPaymentLocked();
            request = paymentRevision;
        }
        PaymentHandoff handoff;
        try
        {
            handoff = await api.SendAsync<PaymentHandoff>(new(HttpMethod.Post, "/api/v1/web/payment-handoff")
            {
                Body = new { userId = expected.UserId, language = api.Language }
            }, ct).ConfigureAwait(false);
        }
        catch (ApiException ex) when (ex.Failure != ApiFailure.Cancelled)
        {
            // A failure is reported as AccountChanged if the session generation moved during the
            // request, otherwise as Unavailable.
            throw new PaymentHandoffException(api.SessionGeneration == sessionGeneration
                ? PaymentHandoffFailure.Unavailable : PaymentHandoffFailure.AccountChanged, ex);
        }
        ct.ThrowIfCancellationRequested();
        var currentSession = api.Session;
        if (api.SessionGeneration != sessionGeneration || currentSession?.UserId != expected.UserId)
            throw new PaymentHandoffException(PaymentHandoffFailure.AccountChanged);
        if (!IsSafeHandoff(handoff.Url, fallback, out var url))
            throw new PaymentHandoffException(PaymentHandoffFailure.InvalidResponse);
        lock (stateGate)
        {
            // A changed paymentRevision means this handoff was cancelled or replaced in the
            // meantime.
            if (disposed || request != paymentRevision || (me is not null && me.User.Id != expected.UserId))
                throw new PaymentHandoffException(PaymentHandoffFailure.AccountChanged);
            // The baseline has no deadline yet; RefreshForForegroundAsync arms it on the first
            // refresh after the return.
            paymentReturn = new(expected.UserId, me?.Usage?.EffectiveCredits ?? 0,
                me?.Usage?.Unlimited == true, SubscriptionSignature(me?.Subscription));
        }
        return url;
    }

    /// <summary>
    /// Accepts only an https URL with the same authority and path as the fallback, with no user
    /// info and no query, whose fragment is "#handoff=" followed by a 43-character base64url token
    /// that decodes to exactly 32 bytes.
    /// </summary>
    private static bool IsSafeHandoff(string? value, Uri expected, out Uri? url)
    {
        url = null;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var candidate)
            || candidate.Scheme != Uri.UriSchemeHttps
            || !string.Equals(candidate.Authority, expected.Authority, StringComparison.OrdinalIgnoreCase)
            || candidate.AbsolutePath != expected.AbsolutePath
            || candidate.UserInfo.Length != 0 || candidate.Query.Length != 0
            || !candidate.Fragment.StartsWith("#handoff=", StringComparison.Ordinal))
            return false;
        // Skips the 9 characters of "#handoff=".
        var token = candidate.Fragment[9..];
        if (token.Length != 43 || token.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_'))
            return false;
        try
        {
            // 32 bytes encode to 44 base64 characters with one '=' of padding, so the single '='
            // restores what base64url omits.
            var bytes = Convert.FromBase64String(token.Replace('-', '+').Replace('_', '/') + "=");
            // The round trip rejects tokens whose last character carries non-zero unused bits and
            // so is not the canonical encoding.
            if (bytes.Length != 32 || Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_') != token)
                return false;
        }
        catch (FormatException) { return false; }
        url = candidate;
        return true;
    }

    /// <summary>
    /// Serializes status, plan code and plan names sorted by key, so entry order does not affect
    /// equality; null when there is no subscription.
    /// </summary>
    private static string? SubscriptionSignature(SubscriptionDto? value)
        => value is null ? null : JsonSerializer.Serialize(new
        {
            value.Status,
            value.Plan.Code,
            Name = value.Plan.Name.OrderBy(p => p.Key, StringComparer.Ordinal)
        }, ApiJson.Options);
    /// <summary>
    /// Uses the config's URL when it is an absolute http or https URL, and otherwise the website's
    /// default path.
    /// </summary>
    public Uri? AccountDeletionUri => SafeWebUri(Config.Legal?.AccountDeletionUrl) ?? api.WebsiteUri(WebsitePaths.AccountDeletion);
    public static Uri? SafeWebUri(string? value)
        => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http" ? uri : null;
    /// <summary>
    /// Unsubscribes before taking the lock, and a second call returns early. The stateRevision bump
    /// makes in-flight requests drop their results.
    /// </summary>
    public void Dispose()
    {
        api.SessionChanged -= OnSessionChanged;
        lock (stateGate)
        {
            if (disposed) return;
            disposed = true;
            CancelPaymentLocked();
            stateRevision++;
        }
    }

    private sealed class PaymentHandoff
    {
        public string? Url { get; init; }
    }
    /// <summary>
    /// Baseline captured at handoff; Deadline stays null until the foreground refresh arms it.
    /// </summary>
    private sealed record PaymentReturn(string UserId, int Credits, bool Unlimited, string? Subscription,
        DateTimeOffset? Deadline = null);
}
