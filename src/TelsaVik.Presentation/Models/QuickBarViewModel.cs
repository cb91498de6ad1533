/*
 * Drives a quick-entry bar that signs a user in with an emailed code, takes consent, builds
 * generation requests from a typed instruction or from copied text being replied to, records and
 * transcribes voice into the draft, and copies the generated result. Every backend call goes
 * through RunAsync, which keeps one operation slot with its own linked cancellation source, sets
 * IsBusy, turns exceptions into a localized Issue and, when it finishes, re-checks the account.
 * Account identity is tracked as user id plus session generation. Any change resets the
 * conversation and discards results from work started under the old session. Phase (Editing,
 * Recording, Transcribing, Generating, Result) decides what the view shows, and Notify re-raises
 * every derived property and command state after a change.
 */
using TelsaVik.Core.Generation;
using TelsaVik.Core.Infrastructure;
using TelsaVik.Core.Localization;
using TelsaVik.Core.Settings;
using TelsaVik.Presentation.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TelsaVik.Presentation.Models;

/// <summary>
/// Events and the dispatcher connect it to the view. Dispose must be called to detach from the
/// backend and recorder events.
/// </summary>
public sealed class QuickBarViewModel : ObservableObject, IDisposable
{
    private readonly IQuickBarBackend backend;
    private readonly IClipboardService clipboard;
    private readonly IVoiceRecorder voice;
    private readonly IClock clock;
    private readonly IUiDispatcher dispatcher;
    /// <summary>
    /// Cancelled on Dispose. Every operation source is linked to it, and the copy-label delay waits
    /// on it, so disposal stops all pending work.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    // One slot serializes overlapping network and voice tasks.
    private CancellationTokenSource? operation;
    /// <summary>
    /// Kept for Retry and Regenerate. Its idempotency key is replaced on regenerate, or when the
    /// server reports the key as spent.
    /// </summary>
    private GenerationRequest? lastRequest;
    /// <summary>
    /// lastClosed starts the ten-minute idle reset in OpenAsync and is also refreshed by a new
    /// result or a copy. lastCopy drives the 700 ms copy debounce and CopyLabel.
    /// </summary>
    private DateTimeOffset? lastClosed, lastCopy;
    /// <summary>
    /// The clipboard entry offered as Source. Its SequenceNumber tells a new copy from the same
    /// one, and it is marked handled once a result is produced or the source is dismissed.
    /// </summary>
    private CopiedText? copied;
    /// <summary>
    /// Last seen signed-in user (null when signed out) and session generation. SynchronizeAccount
    /// compares both against the backend snapshot.
    /// </summary>
    private string? accountId;
    private long accountSessionGeneration;
    /// <summary>
    /// The running operation that is expected to change the session (code request, verification,
    /// sign-out). BackendChanged does not cancel it.
    /// </summary>
    private CancellationTokenSource? sessionTransitionOperation;
    private string draft = "", source = "", email = "", code = "", result = "", issue = "";
    private string customInstructions = "";
    private bool reply, codeSent, busy, retryable, extended, contextEnabled, copying;
    private bool requestingVoice;
    private bool disposed;
    private BarPhase phase;
    private Recipient recipient;

    public QuickBarViewModel(
        IQuickBarBackend backend, IClipboardService clipboard, IVoiceRecorder voice,
        AppSettings settings, Localizer localizer, IUiDispatcher dispatcher, IClock? clock = null)
    {
        this.backend = backend;
        this.clipboard = clipboard;
        this.voice = voice;
        this.dispatcher = dispatcher;
        this.clock = clock ?? SystemClock.Instance;
        // Uses the same null-when-signed-out rule as SynchronizeAccount, so the first sync does
        // not reset anything.
        accountId = backend.Snapshot.SignedIn ? backend.Snapshot.UserId : null;
        accountSessionGeneration = backend.Snapshot.SessionGeneration;
        Settings = settings;
        L = localizer;
        // An unrecognized stored value falls back to Work.
        recipient = RecipientWire.FromWire(settings.LastRecipient) ?? Recipient.Work;
        // Submit stays enabled while signed out because it also drives the email and code steps.
        SubmitCommand = new AsyncRelayCommand(SubmitAsync,
            () => !IsBusy && Phase == BarPhase.Editing && (SignedOut || CanEdit));
        RetryCommand = new AsyncRelayCommand(RetryAsync,
            () => !IsBusy && Account.SignedIn && Account.Ready && Account.HasConsent && retryable && lastRequest is not null);
        RegenerateCommand = new AsyncRelayCommand(RegenerateAsync,
            () => !IsBusy && Account.SignedIn && Account.HasConsent && lastRequest is not null);
        CopyCommand = new AsyncRelayCommand(CopyAsync,
            () => !IsBusy && !copying && Phase == BarPhase.Result && Result.Length > 0);
        // Consent and resend have no CanExecute check; RunAsync drops them while another operation
        // is busy.
        ConsentCommand = new AsyncRelayCommand(() => RunAsync(ct => backend.AcceptConsentAsync(ct)));
        ResendCommand = new AsyncRelayCommand(() => RunAsync(ct => backend.ResendAsync(ct)));
        // Kept enabled while recording so the same command stops the recording.
        VoiceCommand = new AsyncRelayCommand(ToggleVoiceAsync, () => CanRecord || Phase == BarPhase.Recording);
        voice.Stopped += VoiceStopped;
        backend.Changed += BackendChanged;
    }

    public AppSettings Settings { get; }
    public Localizer L { get; private set; }
    /// <summary>
    /// Lets bindings fetch localized text by key. ChangeLanguage raises "Item[]" to refresh them.
    /// </summary>
    public string this[string key] => L[key];
    public AccountSnapshot Account => backend.Snapshot;
    public bool SignedOut => !Account.SignedIn;
    public bool NeedsConsent => Account.SignedIn && Account.Ready && !Account.HasConsent;
    public bool CanEdit => Account.SignedIn && Account.Ready && Account.HasConsent && !IsBusy && Phase == BarPhase.Editing;
    public bool ShowEditor => Account.SignedIn && Account.Ready && !NeedsConsent;
    public bool ShowResult => Phase == BarPhase.Result;
    public bool ShowProgress => Phase is BarPhase.Generating or BarPhase.Transcribing;
    public bool IsRecording => Phase == BarPhase.Recording;
    public bool CanRecord => CanEdit && Account.VoiceAvailable && Phase != BarPhase.Result;
    /// <summary>True while a voice request, recording or transcription is in flight.</summary>
    public bool HoldsPanelOpen => requestingVoice || Phase is BarPhase.Transcribing or BarPhase.Recording;
    public bool HasIssue => Issue.Length > 0;
    public bool CanRetry => retryable && lastRequest is not null;
    /// <summary>
    /// Notify is called because ShowEditor, SubmitCommand and others read state that this change
    /// can affect.
    /// </summary>
    public bool CodeSent { get => codeSent; private set { SetProperty(ref codeSent, value); Notify(); } }
    public string Draft { get => draft; set { SetProperty(ref draft, value); OnPropertyChanged(nameof(Counter)); } }
    public string Source { get => source; set => SetProperty(ref source, value); }
    public string Email { get => email; set => SetProperty(ref email, value); }
    public string Code { get => code; set => SetProperty(ref code, value); }
    public string Result { get => result; private set => SetProperty(ref result, value); }
    public string Issue { get => issue; private set { SetProperty(ref issue, value); OnPropertyChanged(nameof(HasIssue)); } }
    public bool IsReply { get => reply; set { SetProperty(ref reply, value); OnPropertyChanged(nameof(Placeholder)); } }
    /// <summary>
    /// Every change is written straight to settings, so the choice survives restarts.
    /// </summary>
    public Recipient Recipient { get => recipient; set { SetProperty(ref recipient, value); Settings.LastRecipient = RecipientWire.ToWire(value); } }
    public bool IsBusy { get => busy; private set { SetProperty(ref busy, value); Notify(); } }
    public BarPhase Phase { get => phase; private set { SetProperty(ref phase, value); Notify(); } }
    public bool Extended { get => extended; set => SetProperty(ref extended, value); }
    public bool ContextEnabled { get => contextEnabled; set => SetProperty(ref contextEnabled, value); }
    public string CustomInstructions { get => customInstructions; set => SetProperty(ref customInstructions, value); }
    /// <summary>
    /// Counts runes of the trimmed draft, the same measure used for the limit checks in
    /// SubmitAsync.
    /// </summary>
    public string Counter => L.Format("bar.counter", ServerLength(Draft), Account.InstructionLimit);
    public string Placeholder => L[IsReply ? "bar.placeholder.reply" : "bar.placeholder.compose"];
    public string ConsentBody => L.Format("consent.body", Account.Provider);
    public string ProgressText => L[Phase == BarPhase.Transcribing ? "voice.transcribing" : "bar.generating"];
    /// <summary>
    /// With no copy yet, the subtraction is null and the comparison false, so the label is
    /// "result.copy". For 700 ms after a copy it reads "result.copied", and RestoreCopyLabelAsync
    /// then raises the change to switch it back.
    /// </summary>
    public string CopyLabel => L[clock.Now - lastCopy < TimeSpan.FromMilliseconds(700) ? "result.copied" : "result.copy"];
    public event EventHandler? CopyCompleted;
    public event EventHandler? HideRequested;
    public event EventHandler? SourceFocusRequested;
    public event EventHandler? AccountChanged;
    public string? InputLanguage { get; set; }
    /// <summary>
    /// When set, read before each submit and each voice start, and overwrites InputLanguage.
    /// </summary>
    public Func<string>? ReadInputLanguage { get; set; }
    public Func<GenerationContextPayload?>? BuildContext { get; set; }
    public IAsyncRelayCommand SubmitCommand { get; }
    public IAsyncRelayCommand RetryCommand { get; }
    public IAsyncRelayCommand RegenerateCommand { get; }
    public IAsyncRelayCommand CopyCommand { get; }
    public IAsyncRelayCommand ConsentCommand { get; }
    public IAsyncRelayCommand ResendCommand { get; }
    public IAsyncRelayCommand VoiceCommand { get; }

    public Task InitializeAsync() => RunAsync(ct => backend.InitializeAsync(ct));
    public Task RefreshAccountAsync() => RunAsync(ct => backend.RefreshAsync(ct), clearIssue: false);
    /// <summary>
    /// Runs on the UI dispatcher and is ignored after Dispose. The running operation is cancelled
    /// on an account change unless it is the session-transition operation. Cancelling that one
    /// would stop VerifyAsync's follow-up steps from running after the backend reports the new
    /// session.
    /// </summary>
    private void BackendChanged(object? sender, EventArgs e)
        => dispatcher.Post(() =>
        {
            if (!disposed)
            {
                SynchronizeAccount(cancelOperation: operation != sessionTransitionOperation);
                // Context features are switched off as soon as the server no longer offers them.
                if (!Account.ContextAvailable)
                    ContextEnabled = Extended = false;
                Notify();
                AccountChanged?.Invoke(this, EventArgs.Empty);
            }
        });

    public async Task OpenAsync(CopiedTextResult fresh)
    {
        SynchronizeAccount();
        // After more than ten minutes since the last close, result or copy, the bar starts fresh,
        // but only when nothing is running or recording.
        if (lastClosed is { } closed && clock.Now - closed > TimeSpan.FromMinutes(10) && !IsBusy && !IsRecording)
            ResetConversation();
        // Copied text is offered only in the editing phase. A different sequence number means a
        // new copy, so the previous conversation is cleared before it becomes the reply source.
        if (Settings.OfferCopiedText && fresh.Status == CopiedTextStatus.Accepted &&
            fresh.Copied is { } copied && Phase == BarPhase.Editing)
        {
            if (this.copied?.SequenceNumber != copied.SequenceNumber) ResetConversation();
            this.copied = copied;
            Source = copied.Text;
            IsReply = true;
        }
        // Refreshes the account without wiping an issue already on screen.
        await RunAsync(ct => backend.RefreshAsync(ct), clearIssue: false);
    }
    /// <summary>
    /// Closing cancels a voice start or recording but leaves a running generation alone.
    /// </summary>
    public void Close()
    {
        lastClosed = clock.Now;
        if (requestingVoice)
        {
            operation?.Cancel();
            voice.Cancel();
        }
        if (IsRecording)
        {
            voice.Cancel();
            Phase = BarPhase.Editing;
        }
    }
    /// <summary>
    /// BackendChanged passes false during a session transition so that operation keeps running. The
    /// recorder is cancelled in every case.
    /// </summary>
    public void ResetConversation(bool cancelOperation = true)
    {
        if (cancelOperation)
            operation?.Cancel();
        voice.Cancel();
        requestingVoice = false;
        Source = Draft = Result = CustomInstructions = "";
        ContextEnabled = IsReply = Extended = false;
        copied = null; lastRequest = null; lastCopy = default;
        retryable = false; Issue = ""; Phase = BarPhase.Editing;
    }
    public void DismissSource()
    {
        // Tells the clipboard service that the entry was dealt with before it is forgotten here.
        if (copied is { } copiedText)
            clipboard.MarkHandled(copiedText);
        copied = null;

        Source = "";
        IsReply = false;
    }
    public void ReportIssue(string key)
    {
        Issue = L[key];
        retryable = false;
        Notify();
    }
    public void OnSessionLocked()
    {
        // Only voice work is stopped. If a voice start is pending while still in the editing
        // phase, Cancel also raises HideRequested.
        if (requestingVoice || IsRecording)
            Cancel();
    }
    public void AnotherEmail() { operation?.Cancel(); backend.UseAnotherEmail(); CodeSent = false; Code = ""; Issue = ""; }
    /// <summary>
    /// Cancel runs first, and it may raise HideRequested when nothing is in progress.
    /// replaceRunning lets sign-out run even while busy. allowsSessionChange keeps BackendChanged
    /// from cancelling it.
    /// </summary>
    public async Task SignOutAsync()
    {
        Cancel();
        await RunAsync(ct => backend.SignOutAsync(ct), replaceRunning: true, allowsSessionChange: true);
        ResetConversation(); CodeSent = false; Code = "";
    }
    /// <summary>
    /// Has two roles. It returns an in-flight generation, transcription or recording to editing,
    /// or, when none is active, asks the view to hide.
    /// </summary>
    public void Cancel()
    {
        operation?.Cancel();
        voice.Cancel();
        requestingVoice = false;
        OnPropertyChanged(nameof(HoldsPanelOpen));
        if (Phase is BarPhase.Generating or BarPhase.Transcribing or BarPhase.Recording)
            Phase = BarPhase.Editing;
        else HideRequested?.Invoke(this, EventArgs.Empty);
    }

    public async Task SubmitAsync()
    {
        if (IsBusy) return;
        SynchronizeAccount();
        // A signed-out submit is one of two steps: request a code for Email, then verify Code once
        // CodeSent is true.
        if (SignedOut)
        {
            await RunAsync(async ct =>
            {
                if (CodeSent)
                { await backend.VerifyAsync(Code.Trim(), ct); ct.ThrowIfCancellationRequested(); Code = ""; CodeSent = false; ResetConversation(); }
                else { await backend.RequestCodeAsync(Email.Trim(), ct); ct.ThrowIfCancellationRequested(); CodeSent = true; }
            }, allowsSessionChange: true);
            return;
        }
        if (!CanEdit) return;
        Issue = ""; retryable = false; Notify();
        if (ReadInputLanguage is not null) InputLanguage = ReadInputLanguage();
        // A reply with an empty source only moves focus to the source field and shows no issue.
        if (IsReply && ServerLength(Source) == 0) { SourceFocusRequested?.Invoke(this, EventArgs.Empty); return; }
        // Checks run in order: instruction length, source length for replies, missing instruction
        // when composing, then custom instructions capped at 500 runes when context is on.
        if (ServerLength(Draft) > Account.InstructionLimit) { Issue = L.Format("issue.instruction_too_long", Account.InstructionLimit); return; }
        if (IsReply && ServerLength(Source) > Account.SourceLimit) { Issue = L.Format("issue.source_too_long", Account.SourceLimit); return; }
        if (!IsReply && ServerLength(Draft) == 0) { Issue = L["issue.instruction_missing"]; return; }
        if (ContextEnabled && ServerLength(CustomInstructions) > 500) { Issue = L.Format("issue.instruction_too_long", 500); return; }
        GenerationContextPayload? context = null;
        try
        {
            if (ContextEnabled && Account.ContextAvailable)
                if (BuildContext?.Invoke() is { } selected)
                    context = new GenerationContextPayload(
                        selected.Profile, [.. selected.References]);
        }
        catch (QuickBarException ex) { ReportIssue(ex.Key); return; }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException or
            System.Security.Cryptography.CryptographicException)
        { Issue = L["bar.context.load_failed"]; return; }
        // Checked after context is built. Extended alone also needs server context support.
        if ((ContextEnabled || Extended) && !Account.ContextAvailable)
        { Issue = L["bar.context.server_update"]; return; }
        // Regenerate starts false and gets a fresh idempotency key. The input language is sent
        // only when the account has a sender profile, and the context options carry 600 only when
        // Extended.
        lastRequest = new(Source, Draft.Trim(), Recipient, IsReply, false,
            Account.SenderProfile ? InputLanguage : null, Guid.NewGuid().ToString(),
            new(context, Extended ? 600 : null));
        await GenerateAsync(lastRequest);
    }
    /// <summary>
    /// Reuses the same request and therefore the same idempotency key, unless RunAsync replaced a
    /// spent key.
    /// </summary>
    public Task RetryAsync() => !IsBusy && retryable && Account.SignedIn && Account.Ready && Account.HasConsent && lastRequest is { } request
        ? GenerateAsync(request) : Task.CompletedTask;
    /// <summary>
    /// Stores the new request as lastRequest, so a later Retry repeats the regeneration with its
    /// key.
    /// </summary>
    public Task RegenerateAsync() => !IsBusy && Account.SignedIn && Account.Ready && Account.HasConsent && lastRequest is { } request
        ? GenerateAsync(lastRequest = request with { IdempotencyKey = Guid.NewGuid().ToString(), Regenerate = true })
        : Task.CompletedTask;
    private async Task GenerateAsync(GenerationRequest request)
    {
        if (IsBusy) return;
        // UserId is non-null here because every caller requires SignedIn. User and session are
        // captured so a result that arrives after an account change is dropped.
        string user = Account.UserId!; long sessionGeneration = Account.SessionGeneration;
        CancellationToken generationToken = default;
        Phase = BarPhase.Generating;
        await RunAsync(async ct =>
        {
            generationToken = ct;
            string text = await backend.GenerateAsync(request, ct); ct.ThrowIfCancellationRequested();
            if (!Account.SignedIn || Account.UserId != user || Account.SessionGeneration != sessionGeneration) return;
            // Setting lastClosed restarts the ten-minute idle window from the moment the result
            // appears.
            Result = text; lastCopy = null; lastClosed = clock.Now; Phase = BarPhase.Result;
            if (copied is not null) clipboard.MarkHandled(copied);
        }, retryAllowed: true);
        // After a failure or a dropped stale result, the bar goes back to editing. After a
        // cancellation, whoever cancelled sets the phase.
        if (!generationToken.IsCancellationRequested && Phase == BarPhase.Generating) Phase = BarPhase.Editing;
    }

    /// <summary>
    /// Does not use RunAsync, so it never sets IsBusy. The copying flag and a 700 ms debounce stop
    /// double copies instead.
    /// </summary>
    public async Task CopyAsync()
    {
        if (IsBusy || copying || Phase != BarPhase.Result || Result.Length == 0
            || lastCopy is { } lastCopiedAt && clock.Now - lastCopiedAt < TimeSpan.FromMilliseconds(700)) return;
        copying = true; CopyCommand.NotifyCanExecuteChanged();
        // The text and account are captured so a copy that finishes after the result or session
        // changed is ignored.
        string text = Result, user = Account.UserId!; long sessionGeneration = Account.SessionGeneration;
        try
        {
            if (!await clipboard.CopyAsync(text)) { Issue = L["clipboard.failed"]; return; }
            if (!Account.SignedIn || Account.UserId != user || Account.SessionGeneration != sessionGeneration || text != Result) return;
            lastClosed = lastCopy = clock.Now;
            // After a copy, CustomInstructions and Extended are cleared, while Draft and
            // ContextEnabled are kept.
            CustomInstructions = ""; Extended = false; OnPropertyChanged(nameof(CopyLabel)); CopyCompleted?.Invoke(this, EventArgs.Empty);
            _ = RestoreCopyLabelAsync();
        }
        finally { copying = false; CopyCommand.NotifyCanExecuteChanged(); }
    }
    /// <summary>
    /// Raises CopyLabel through the dispatcher 700 ms after a copy so the label turns back. Only
    /// cancellation caused by disposal is swallowed.
    /// </summary>
    private async Task RestoreCopyLabelAsync()
    {
        try
        {
            await Task.Delay(700, lifetime.Token);
            dispatcher.Post(() => OnPropertyChanged(nameof(CopyLabel)));
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
    }

    public async Task ToggleVoiceAsync()
    {
        if (IsRecording) { await FinishVoiceAsync(); return; }
        if (!CanRecord) return;
        if (ReadInputLanguage is not null) InputLanguage = ReadInputLanguage();
        // Keeps HoldsPanelOpen true while the recorder is starting, before Phase becomes
        // Recording.
        requestingVoice = true;
        OnPropertyChanged(nameof(HoldsPanelOpen));
        try
        {
            await RunAsync(async ct =>
            {
                try
                {
                    await voice.StartAsync(TimeSpan.FromSeconds(40), ct);
                    ct.ThrowIfCancellationRequested();
                    Phase = BarPhase.Recording;
                }
                catch (OperationCanceledException)
                {
                    // Cancels the recorder so a start that was under way is abandoned, then
                    // rethrows for RunAsync.
                    voice.Cancel();
                    throw;
                }
            });
        }
        finally
        {
            requestingVoice = false;
            OnPropertyChanged(nameof(HoldsPanelOpen));
        }
    }

    /// <summary>
    /// Acts only while recording. If the user's stop already moved the phase to Transcribing, the
    /// event is ignored. A clean stop transcribes; an error drops back to editing with a message.
    /// </summary>
    private void VoiceStopped(object? sender, VoiceCaptureException? error)
        => dispatcher.Post(() =>
        {
            if (!IsRecording)
                return;
            if (error is null)
            {
                _ = FinishVoiceAsync();
                return;
            }
            voice.Cancel();
            Phase = BarPhase.Editing;
            Issue = L[VoiceKey(error)];
        });

    private async Task FinishVoiceAsync()
    {
        if (IsBusy || Phase != BarPhase.Recording)
            return;
        string user = Account.UserId!;
        long sessionGeneration = Account.SessionGeneration;
        CancellationToken transcriptionToken = default;
        Phase = BarPhase.Transcribing;
        await RunAsync(async ct =>
        {
            transcriptionToken = ct;
            // A null result means no audio, shown as "nothing heard".
            RecordedAudio? audio = await voice.StopAsync();
            if (audio is null)
            {
                Issue = L["voice.issue.nothing_heard"];
                return;
            }

            // The finally deletes the recording file on every path once audio exists, including a
            // too-short clip and cancellation.
            try
            {
                ct.ThrowIfCancellationRequested();
                if (audio.Duration < TimeSpan.FromMilliseconds(500))
                {
                    Issue = L["voice.issue.too_short"];
                    return;
                }
                string? primary = Settings.DictationLanguage is DictationLanguage.Auto
                    ? null
                    : Settings.DictationLanguage.ToString().ToLowerInvariant();
                // Because ru, kk and en are always appended, the result always has exactly three
                // codes with preferences first. For example, Auto plus "en-US" gives
                // [null,"en","ru","kk","en"], then after filtering and Distinct becomes
                // ["en","ru","kk"].
                string[] languages = [.. new[] { primary, InputLanguage, "ru", "kk", "en" }
                    .Select(value => value?.Split('-', '_')[0].ToLowerInvariant())
                    .OfType<string>()
                    .Where(value => value is "ru" or "kk" or "en")
                    .Distinct(StringComparer.Ordinal)
                    .Take(3)];
                string transcript = await backend.TranscribeAsync(
                    await File.ReadAllBytesAsync(audio.FilePath, ct), audio.Duration, languages, ct);
                ct.ThrowIfCancellationRequested();
                if (!Account.SignedIn || Account.UserId != user || Account.SessionGeneration != sessionGeneration)
                    return;
                // Edit the draft in place; don't touch the view or its focus.
                Draft = string.Join(' ', new[] { Draft.Trim(), transcript.Trim() }.Where(s => s.Length > 0));
            }
            finally { File.Delete(audio.FilePath); }
        }, retryAllowed: false);
        // Same rule as GenerateAsync: a cancelled transcription leaves the phase to the canceller.
        if (!transcriptionToken.IsCancellationRequested && Phase == BarPhase.Transcribing)
            Phase = BarPhase.Editing;
    }
    private async Task RunAsync(Func<CancellationToken, Task> action, bool clearIssue = true,
        bool replaceRunning = false, bool retryAllowed = false, bool allowsSessionChange = false)
    {
        // While busy, new calls are dropped unless replaceRunning is set.
        if (IsBusy && !replaceRunning) return;
        // Cancel the running task before claiming new committed state; its
        // completion remains no-op even if the replacement finishes first.
        operation?.Cancel();
        // Linked to lifetime so Dispose cancels whatever is running.
        CancellationTokenSource ownedOperation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        operation = ownedOperation;
        sessionTransitionOperation = allowsSessionChange ? ownedOperation : null;
        IsBusy = true;
        if (clearIssue) { Issue = ""; retryable = false; }
        try
        {
            await action(ownedOperation.Token);
        }
        catch (Exception) when (ownedOperation.IsCancellationRequested) { }
        catch (QuickBarException ex)
        {
            Issue = L[ex.Key]; retryable = retryAllowed && ex.Retryable;
            // A spent key gets a fresh idempotency key for the next retry.
            if (ex.KeySpent && lastRequest is { } r) lastRequest = r with { IdempotencyKey = Guid.NewGuid().ToString() };
        }
        catch (VoiceCaptureException ex) { Issue = L[VoiceKey(ex)]; }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TimeoutException or OperationCanceledException)
        { Issue = L[ex is HttpRequestException ? "issue.offline" : "issue.server"]; retryable = retryAllowed; }
        finally
        {
            // Only the operation still holding the slot releases busy state and re-syncs the
            // account. A replaced operation only disposes its own source.
            if (ReferenceEquals(operation, ownedOperation))
            {
                operation = null;
                sessionTransitionOperation = null;
                SynchronizeAccount();
                if (!Account.ContextAvailable)
                    ContextEnabled = Extended = false;
                if (!Account.SignedIn && Phase != BarPhase.Editing)
                {
                    // Signing out mid-operation still returns the bar to editing.
                    Result = "";
                    Phase = BarPhase.Editing;
                }
                IsBusy = false;
                AccountChanged?.Invoke(this, EventArgs.Empty);
                Notify();
            }
            ownedOperation.Dispose();
        }
    }
    /// <summary>
    /// On a change of user or session generation, resets the conversation and the code-entry state.
    /// With the same identity it does nothing.
    /// </summary>
    private void SynchronizeAccount(bool cancelOperation = true)
    {
        string? current = Account.SignedIn ? Account.UserId : null;
        if (accountId == current && accountSessionGeneration == Account.SessionGeneration) return;
        accountId = current;
        accountSessionGeneration = Account.SessionGeneration;
        ResetConversation(cancelOperation);
        Code = "";
        CodeSent = false;
    }
    /// <summary>
    /// "Item[]" is the property name used for indexer change notifications, so every L-bound string
    /// refreshes.
    /// </summary>
    public void ChangeLanguage(Localizer localizer) { L = localizer; Notify(); OnPropertyChanged("Item[]"); }
    /// <summary>
    /// Derived properties have no setters of their own, so every state change re-raises all of them
    /// and re-evaluates each command's CanExecute.
    /// </summary>
    private void Notify()
    {
        foreach (var p in new[] { nameof(Account), nameof(SignedOut), nameof(NeedsConsent), nameof(CanEdit), nameof(ShowEditor), nameof(ShowResult), nameof(ShowProgress), nameof(IsRecording), nameof(CanRecord), nameof(HasIssue), nameof(CanRetry), nameof(Counter), nameof(Placeholder), nameof(ConsentBody), nameof(ProgressText), nameof(CopyLabel), nameof(HoldsPanelOpen) }) OnPropertyChanged(p);
        SubmitCommand?.NotifyCanExecuteChanged(); RetryCommand?.NotifyCanExecuteChanged(); RegenerateCommand?.NotifyCanExecuteChanged(); CopyCommand?.NotifyCanExecuteChanged(); VoiceCommand?.NotifyCanExecuteChanged();
    }
    private static string VoiceKey(VoiceCaptureException ex)
        => ex.Error switch { VoiceCaptureError.PermissionDenied => "voice.issue.permission", VoiceCaptureError.NoInputDevice => "voice.issue.no_device", _ => "voice.issue.recording_failed" };
    /// <summary>
    /// Counts Unicode scalar values after trimming. For example, "  hi 😀 " counts 4: h, i, the
    /// space and the emoji, even though the emoji takes two UTF-16 chars.
    /// </summary>
    public static int ServerLength(string text) => text.Trim().EnumerateRunes().Count();
    public void Dispose()
    {
        if (disposed) return;
        // disposed is set first so BackendChanged callbacks already posted do nothing. Cancelling
        // lifetime then stops all linked work.
        disposed = true; backend.Changed -= BackendChanged;
        lifetime.Cancel(); operation?.Cancel(); operation?.Dispose(); lifetime.Dispose();
        voice.Cancel();
        voice.Stopped -= VoiceStopped;
        GC.SuppressFinalize(this);
    }
}
