using TelsaVik.Core.Accounts;
using TelsaVik.Core.Installations;
using TelsaVik.Core.Infrastructure;
using TelsaVik.Core.Networking;

namespace TelsaVik.Core.Authentication;

/// <summary>
/// The OTP sign-in flow on top of <see cref="ApiClient"/>: emails a code,
/// exchanges it for a token pair, registers this installation, then refreshes
/// the config — in that order, since the refresh is authenticated.
/// </summary>
public sealed class AuthSession
{
    private readonly ApiClient api;
    private readonly AccountStore account;
    private readonly InstallationRegistrar registrar;
    private readonly IClock clock;
    private readonly Lock flowGate = new();
    private long flowRevision;
    private long? verificationInFlight;
    private OtpChallengeState? challenge;
    private string lastEmail;

    public AuthSession(
        ApiClient api,
        AccountStore account,
        InstallationRegistrar registrar,
        IClock? clock = null)
    {
        this.api = api;
        this.account = account;
        this.registrar = registrar;
        this.clock = clock ?? SystemClock.Instance;
        lastEmail = api.Session?.Email ?? "";
    }

    /// <summary>The pending challenge, if a code has been emailed and not yet consumed.</summary>
    public OtpChallengeState? Challenge
    {
        get { lock (flowGate) return challenge; }
    }

    public bool IsSignedIn => api.Session is not null;

    /// <summary>The email from the most recent sign-in, for pre-filling the field.</summary>
    public string LastEmail
    {
        get { lock (flowGate) return lastEmail; }
    }

    /// <summary>
    /// Call under flowGate. Invalidates the flow only if it is still the current one, so a newer
    /// flow's challenge is never cleared by an older one failing.
    /// </summary>
    private void RequireCurrentFlow(
        long revision,
        long sessionGeneration,
        CancellationToken ct)
    {
        if (ct.IsCancellationRequested ||
            flowRevision != revision ||
            api.SessionGeneration != sessionGeneration)
        {
            if (flowRevision == revision)
            {
                flowRevision++;
                challenge = null;
            }
            throw new ApiException(ApiFailure.Cancelled);
        }
    }

    private void CancelFlow(long revision)
    {
        lock (flowGate)
        {
            if (flowRevision != revision) return;
            flowRevision++;
            challenge = null;
        }
    }

    /// <summary>
    /// Emails a one-time code to <paramref name="email"/>. The masked address
    /// kept in <see cref="Challenge"/> is the confirmation — never whether the
    /// address belongs to an account.
    /// </summary>
    public async Task RequestCodeAsync(string email, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(email);
        email = email.Trim();
        if (!email.Contains('@', StringComparison.Ordinal) || email.Length > 254)
            throw new AuthException(AuthErrorKind.InvalidEmail);
        long revision;
        long sessionGeneration;
        lock (flowGate)
        {
            revision = ++flowRevision;
            sessionGeneration = api.SessionGeneration;
            lastEmail = email;
            // A pending code for the same address stays usable until a new one arrives, so a
            // refused or failed resend does not strand the code screen.
            if (challenge?.Email != email) challenge = null;
        }
        // A cancelled token bumps the revision at once, so any later completion of this request
        // fails the current-flow check.
        using var registration = ct.Register(() => CancelFlow(revision));
        try
        {
            var response = await api.SendAsync<OtpResponse>(new ApiRequest(
                HttpMethod.Post, "/api/v1/auth/email/otp/request")
            {
                Authenticated = false,
                Body = new { email, language = api.Language },
            }, ct).ConfigureAwait(false);
            lock (flowGate)
            {
                // Drops the response if another request, a reset or a sign-in or sign-out happened
                // while it was in flight, so a stale code length never replaces a newer challenge.
                RequireCurrentFlow(revision, sessionGeneration, ct);
                // Code length is clamped to 1–12 and a negative cooldown counts as zero; for
                // example ResendAfter 30 makes resend available 30 seconds from now.
                challenge = new OtpChallengeState(email, response.MaskedEmail,
                    Math.Clamp(response.CodeLength, 1, 12),
                    clock.Now.AddSeconds(Math.Max(0, response.ResendAfter)));
            }
        }
        catch (ApiException ex) when (ex.Failure != ApiFailure.Cancelled)
        {
            // A failure from a superseded flow surfaces as Cancelled rather than as an error for
            // the current screen.
            lock (flowGate)
                RequireCurrentFlow(revision, sessionGeneration, ct);
            throw Map(ex);
        }
    }

    /// <summary>Resends to the email already pending, subject to the server's cooldown.</summary>
    public async Task ResendCodeAsync(CancellationToken ct = default)
    {
        if (Challenge is not { } c) throw new AuthException(AuthErrorKind.Server);
        // Rounds up, so 0.2 seconds left reports a 1 second wait rather than 0.
        if (clock.Now < c.ResendAvailableAt)
        {
            throw new AuthException(AuthErrorKind.Cooldown,
                (int)Math.Ceiling((c.ResendAvailableAt - clock.Now).TotalSeconds));
        }
        await RequestCodeAsync(c.Email, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Verifies the code and signs in. Returns true only when the whole chain —
    /// tokens, installation registration, config refresh — succeeded.
    /// </summary>
    public async Task<bool> VerifyAsync(string code, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(code);
        // Non-digits such as spaces or dashes are stripped before the length check, so "12-34"
        // passes for a 4-digit code.
        var digits = new string(code.Where(char.IsAsciiDigit).ToArray());
        long revision, sessionGeneration;
        OtpChallengeState snapshot;
        lock (flowGate)
        {
            if (challenge is not { } current)
                throw new AuthException(AuthErrorKind.InvalidCode);
            snapshot = current;
            if (digits.Length != snapshot.CodeLength)
                throw new AuthException(AuthErrorKind.InvalidCode);
            revision = flowRevision;
            sessionGeneration = api.SessionGeneration;
            // One verification per challenge revision at a time; a second concurrent call is
            // rejected instead of spending another attempt.
            if (verificationInFlight == revision)
                throw new AuthException(AuthErrorKind.RateLimited);
            verificationInFlight = revision;
        }
        using var registration = ct.Register(() => CancelFlow(revision));
        // Failures are checked against the flow that is current when they happen: the pending
        // challenge before sign-in, the signed-in revision after it.
        long signedInRevision = revision, signedInGeneration = sessionGeneration;
        try
        {
            var payload = await api.SendAsync<SessionPayload>(new ApiRequest(
                HttpMethod.Post, "/api/v1/auth/email/otp/verify")
            {
                Authenticated = false,
                Body = new
                {
                    email = snapshot.Email,
                    code = digits,
                    device = api.CurrentDevice(),
                },
            }, ct).ConfigureAwait(false);

            lock (flowGate)
            {
                RequireCurrentFlow(revision, sessionGeneration, ct);
                // The tokens are installed only against the generation captured before the
                // request, so a sign-out during verification is not overridden.
                if (!api.TryInstall(payload, sessionGeneration, snapshot.Email, ct))
                    throw new ApiException(ApiFailure.Cancelled);
                challenge = null;
                // Sign-in starts a new revision so the pending challenge cannot be verified twice;
                // later steps are checked against this revision instead.
                signedInRevision = ++flowRevision;
                signedInGeneration = api.SessionGeneration;
            }
            // Registration must come before the config refresh, which is authenticated.
            await registrar.SyncAsync(force: true, ct).ConfigureAwait(false);
            await account.RefreshConfigAsync(ct: ct).ConfigureAwait(false);
            lock (flowGate)
                RequireCurrentFlow(signedInRevision, signedInGeneration, ct);
            return true;
        }
        catch (ApiException ex) when (ex.Failure != ApiFailure.Cancelled)
        {
            lock (flowGate)
                RequireCurrentFlow(signedInRevision, signedInGeneration, ct);
            throw Map(ex);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                     or System.Security.Cryptography.CryptographicException)
        {
            throw new AuthException(AuthErrorKind.Server, null, ex);
        }
        finally
        {
            lock (flowGate)
            {
                // Clears the marker only if it still belongs to this call, leaving one set by a
                // later flow in place.
                if (verificationInFlight == revision)
                    verificationInFlight = null;
            }
        }
    }

    /// <summary>Back to the email field; the pending challenge is abandoned.</summary>
    public void UseAnotherEmail()
    {
        lock (flowGate)
        {
            flowRevision++;
            challenge = null;
        }
    }

    /// <summary>
    /// Signs this installation out after abandoning any pending challenge.
    /// </summary>
    public Task SignOutAsync(CancellationToken ct = default)
    {
        UseAnotherEmail();
        return api.SignOutAsync(ct);
    }

    private static AuthException Map(ApiException ex) => new(
        ex.Code switch
        {
            "INVALID_EMAIL" => AuthErrorKind.InvalidEmail,
            "INVALID_OTP" => AuthErrorKind.InvalidCode,
            "OTP_EXPIRED" => AuthErrorKind.CodeExpired,
            "OTP_ALREADY_USED" => AuthErrorKind.CodeAlreadyUsed,
            "OTP_ATTEMPTS_EXCEEDED" => AuthErrorKind.TooManyAttempts,
            "OTP_RESEND_COOLDOWN" => AuthErrorKind.Cooldown,
            "RATE_LIMITED" => AuthErrorKind.RateLimited,
            "EMAIL_DELIVERY_FAILED" => AuthErrorKind.EmailDelivery,
            "ACCOUNT_DISABLED" => AuthErrorKind.AccountDisabled,
            _ => ex.Failure == ApiFailure.Offline
                ? AuthErrorKind.Offline : AuthErrorKind.Server,
        },
        ex.RetryAfter is { } delay ? (int)Math.Ceiling(delay.TotalSeconds) : null,
        ex);

    /// <summary>
    /// Defaults apply when the server omits a field: a 30 second cooldown and a 4-digit code.
    /// </summary>
    private sealed class OtpResponse
    {
        public string MaskedEmail { get; init; } = "";
        public int ResendAfter { get; init; } = 30;
        public int CodeLength { get; init; } = 4;
    }
}
