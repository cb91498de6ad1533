/*
 * Adapts the Core account, sign-in, generation and voice services to the IQuickBarBackend
 * interface used by the presentation layer. The constructor builds AuthSession, Generator and
 * Transcriber over the shared ApiClient, AccountStore and InstallationRegistrar, and re-raises
 * account changes as this adapter's own Changed event. Snapshot flattens the current session,
 * profile, balance and config flags into one AccountSnapshot. Each operation converts Core
 * exceptions into QuickBarException, carrying either a localization key or text already formatted
 * by the Localizer. Cancellation surfaces as OperationCanceledException. Dispose must be called to
 * detach from the account store.
 */
using TelsaVik.Core.Accounts;
using TelsaVik.Core.Authentication;
using TelsaVik.Core.Generation;
using TelsaVik.Core.Installations;
using TelsaVik.Core.Localization;
using TelsaVik.Core.Networking;
using TelsaVik.Core.Voice;
using TelsaVik.Presentation.Models;

namespace TelsaVik.App;

internal sealed class BackendAdapter : IQuickBarBackend, IDisposable
{
    private readonly ApiClient api;
    private readonly AccountStore account;
    private readonly AuthSession auth;
    private readonly InstallationRegistrar registrar;
    private readonly Generator generator;
    private readonly Transcriber transcriber;
    /// <summary>
    /// A delegate, so each use calls it again and gets whatever Localizer it returns at that
    /// moment.
    /// </summary>
    private readonly Func<Localizer> localizer;
    /// <summary>
    /// Set once a generation fails with ContextUnavailable. Nothing in this class clears it, so
    /// context generation stays reported off in every later snapshot.
    /// </summary>
    private bool contextUnavailable;

    public event EventHandler? Changed;

    public BackendAdapter(ApiClient api, AccountStore account, InstallationRegistrar registrar, Func<Localizer> localizer)
    {
        this.api = api;
        this.account = account;
        this.registrar = registrar;
        this.localizer = localizer;
        auth = new AuthSession(api, account, registrar);
        generator = new Generator(api, account, registrar);
        transcriber = new Transcriber(api, registrar);
        // The store holds a reference to this adapter through the handler until Dispose removes
        // it.
        account.Changed += AccountChanged;
    }

    private void AccountChanged(object? sender, EventArgs e) => Changed?.Invoke(this, EventArgs.Empty);

    public void Dispose() => account.Changed -= AccountChanged;

    public AccountSnapshot Snapshot
    {
        get
        {
            var l = localizer();
            var balance = account.Balance;
            // Empty when there is no balance. IsUnlimited is tested before IsExhausted, so an
            // unlimited plan always shows its plan name. Otherwise RemainingTotal is formatted
            // into the remaining message.
            var text = balance is null ? "" : balance.IsUnlimited ? l.Format("balance.unlimited", balance.PlanName) : balance.IsExhausted ? l["balance.empty"] : l.Format("balance.remaining", balance.RemainingTotal);
            // Consent counts only when HasConsent is exactly true, so a null value reads as false.
            // Context generation needs both the config feature and the absence of the local
            // failure flag. The AI provider name falls back to "OpenAI" when Legal or its provider
            // is null.
            return new(api.Session is not null, account.Me is not null, account.HasConsent == true, api.Session?.UserId, account.Me?.User.Email, text, account.Config.Feature("voice_transcription"), !contextUnavailable && account.Config.Feature("desktop_context_generation"), account.Config.Feature("sender_profile"), account.Config.MaxSourceCharacters, account.Config.MaxInstructionLength, account.Config.Legal?.AiProvider ?? "OpenAI", api.SessionGeneration);
        }
    }

    /// <summary>
    /// Config is refreshed even without a session. The profile refresh and registration sync run
    /// only when a session exists, and in that order.
    /// </summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default) => Wrap(async () =>
    {
        await account.RefreshConfigAsync(ct: cancellationToken);
        if (api.Session is not null)
        {
            await account.RefreshMeAsync(ct: cancellationToken);
            await registrar.SyncAsync(false, cancellationToken);
        }
    });

    public Task RefreshAsync(CancellationToken cancellationToken = default) => Wrap(async () =>
    {
        await account.RefreshConfigAsync(ct: cancellationToken);
        // The steps run in sequence, so if the config refresh throws, the foreground refresh is
        // skipped.
        await account.RefreshForForegroundAsync(TimeSpan.Zero, cancellationToken);
    });

    /// <summary>
    /// Each of the sign-in and consent calls goes through Wrap, so callers see QuickBarException
    /// instead of AuthException or ApiException.
    /// </summary>
    public Task RequestCodeAsync(string email, CancellationToken cancellationToken = default) => Wrap(async () => await auth.RequestCodeAsync(email, cancellationToken));

    public Task VerifyAsync(string code, CancellationToken cancellationToken = default) => Wrap(async () => await auth.VerifyAsync(code, cancellationToken));

    public void UseAnotherEmail() => auth.UseAnotherEmail();

    public Task ResendAsync(CancellationToken cancellationToken = default) => Wrap(async () => await auth.ResendCodeAsync(cancellationToken));

    public Task SignOutAsync(CancellationToken cancellationToken = default) => Wrap(() => auth.SignOutAsync(cancellationToken));

    public Task AcceptConsentAsync(CancellationToken cancellationToken = default) => Wrap(() => account.AcceptConsentAsync(cancellationToken));

    public async Task<Uri?> PlansUriAsync(CancellationToken cancellationToken = default)
    {
        // A failed payment handoff gets its own key with a false flag. Other API failures go
        // through Map.
        try { return await account.PlansUriAsync(cancellationToken); }
        catch (PaymentHandoffException ex) { throw new QuickBarException("issue.payment_unavailable", false, ex); }
        catch (ApiException ex) { throw Map(ex); }
    }

    public async Task<string> GenerateAsync(GenerationRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            // Replies send the source text and recipient. Compositions send the Regenerate flag
            // instead. Only the result's Text is returned.
            return (request.IsReply
                ? await generator.ReplyAsync(request.Source, request.Recipient, request.Instruction, request.InputLanguage, request.IdempotencyKey, request.Options, cancellationToken)
                : await generator.ComposeAsync(request.Instruction, request.Regenerate, request.InputLanguage, request.IdempotencyKey, request.Options, cancellationToken)).Text;
        }
        catch (GenerationException ex)
        {
            // Recorded before the key is built, so the next Snapshot already hides context
            // generation.
            if (ex.Kind == GenerationErrorKind.ContextUnavailable)
                contextUnavailable = true;
            // Length errors use the server's limit when one is given, otherwise the local config.
            // For example, SourceTooLong with a null Limit formats MaxSourceCharacters.
            // LimitReached with ResetsAt shows the reset time as local short time in the
            // localizer's culture. Without ResetsAt it falls through to GenerationKey and yields
            // "issue.limit.empty".
            var key = ex.Kind switch
            {
                GenerationErrorKind.SourceTooLong => localizer().Format("issue.source_too_long", ex.Limit ?? account.Config.MaxSourceCharacters),
                GenerationErrorKind.InstructionTooLong => localizer().Format("issue.instruction_too_long", ex.Limit ?? account.Config.MaxInstructionLength),
                GenerationErrorKind.LimitReached when ex.ResetsAt is { } exact => localizer().Format("issue.limit.daily", exact.ToLocalTime().ToString("t", System.Globalization.CultureInfo.GetCultureInfo(localizer().LanguageCode))),
                _ => GenerationKey(ex.Kind)
            };
            // The boolean is true only for rate limiting, AI unavailability, output too long and
            // offline. Every other generation kind passes false.
            throw new QuickBarException(key, ex.Kind is GenerationErrorKind.RateLimited or GenerationErrorKind.AiUnavailable or GenerationErrorKind.OutputTooLong or GenerationErrorKind.Offline, ex, ex.KeySpent);
        }
        catch (ApiException ex)
        {
            throw Map(ex);
        }
    }

    public async Task<string> TranscribeAsync(byte[] wav, TimeSpan duration, IReadOnlyList<string> languages, CancellationToken cancellationToken = default)
    {
        try { return await transcriber.TranscribeAsync(wav, duration, languages, ct: cancellationToken); }
        catch (VoiceException ex)
        {
            // Any voice kind not listed maps to the generic voice server key. Every voice failure
            // passes false as the flag.
            var key = ex.Kind switch
            {
                VoiceErrorKind.TooShort => "voice.issue.too_short",
                VoiceErrorKind.Offline => "issue.offline",
                VoiceErrorKind.SignedOut => "issue.signed_out",
                VoiceErrorKind.Unavailable => "voice.issue.unavailable",
                VoiceErrorKind.LimitReached => "voice.issue.limit",
                VoiceErrorKind.RateLimited => "issue.rate_limited",
                VoiceErrorKind.ConsentRequired => "issue.consent",
                VoiceErrorKind.AccountDisabled => "issue.account_disabled",
                VoiceErrorKind.ProDeviceLimit => "issue.pro_device_limit",
                VoiceErrorKind.ProDeviceIdentity => "issue.pro_device_identity",
                VoiceErrorKind.ProDeviceRevoked => "issue.pro_device_revoked",
                _ => "voice.issue.server"
            };
            throw new QuickBarException(key, false, ex);
        }
        catch (ApiException ex) { throw Map(ex); }
    }

    /// <summary>
    /// Only AuthException and ApiException are translated. Any other exception propagates
    /// unchanged.
    /// </summary>
    private async Task Wrap(Func<Task> action)
    {
        try { await action(); }
        catch (AuthException ex)
        {
            var key = ex.Kind switch
            {
                AuthErrorKind.InvalidEmail => "signin.error.email",
                AuthErrorKind.InvalidCode => "signin.error.code",
                AuthErrorKind.CodeExpired => "signin.error.expired",
                AuthErrorKind.CodeAlreadyUsed => "signin.error.used",
                AuthErrorKind.TooManyAttempts => "signin.error.attempts",
                AuthErrorKind.Cooldown => localizer().Format("signin.error.cooldown", ex.CooldownSeconds ?? 30),
                AuthErrorKind.RateLimited => "issue.rate_limited",
                AuthErrorKind.AccountDisabled => "issue.account_disabled",
                AuthErrorKind.EmailDelivery => "signin.error.delivery",
                AuthErrorKind.Offline => "issue.offline",
                _ => "issue.server"
            };
            throw new QuickBarException(key, false, ex);
        }
        catch (ApiException ex) { throw Map(ex); }
    }

    /// <summary>
    /// Callers write "throw Map(ex)", but for cancellation this method throws
    /// OperationCanceledException itself, so the caller's throw is never reached. All other
    /// failures return a QuickBarException with the flag set to true: offline, signed out, or the
    /// generic server key.
    /// </summary>
    private static QuickBarException Map(ApiException ex)
    {
        if (ex.Failure == ApiFailure.Cancelled)
            throw new OperationCanceledException("Operation cancelled.", ex);
        return new QuickBarException(ex.Failure == ApiFailure.Offline ? "issue.offline" : ex.Failure == ApiFailure.SignedOut ? "issue.signed_out" : "issue.server", true, ex);
    }

    /// <summary>
    /// The fallback for generation kinds that GenerateAsync does not format with numbers.
    /// LimitReached arrives here only when no reset time was given. Unlisted kinds map to
    /// "issue.server".
    /// </summary>
    private static string GenerationKey(GenerationErrorKind kind) => kind switch
    {
        GenerationErrorKind.SignedOut => "issue.signed_out",
        GenerationErrorKind.ConsentRequired => "issue.consent",
        GenerationErrorKind.AccountDisabled => "issue.account_disabled",
        GenerationErrorKind.ProDeviceLimit => "issue.pro_device_limit",
        GenerationErrorKind.ProDeviceIdentity => "issue.pro_device_identity",
        GenerationErrorKind.ProDeviceRevoked => "issue.pro_device_revoked",
        GenerationErrorKind.ContextTooLarge => "issue.context_too_large",
        GenerationErrorKind.ContextUnavailable => "issue.context_unavailable",
        GenerationErrorKind.OutputTooLong => "issue.output_too_long",
        GenerationErrorKind.LimitReached => "issue.limit.empty",
        GenerationErrorKind.RateLimited => "issue.rate_limited",
        GenerationErrorKind.AiUnavailable => "issue.ai_unavailable",
        GenerationErrorKind.InstructionMissing => "issue.instruction_missing",
        GenerationErrorKind.Offline => "issue.offline",
        _ => "issue.server"
    };
}
