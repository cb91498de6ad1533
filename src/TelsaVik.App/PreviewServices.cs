/*
 * Implements nine platform and backend interfaces in one object whose members do no native work,
 * so the app can run without real clipboard, audio, paste, keyboard-language or account services.
 * Queries return fixed empty or negative values and events never fire. Secrets are kept only in a
 * process-local dictionary. Operations that would need a real service return faulted tasks, which
 * callers must treat as ordinary errors.
 */
using TelsaVik.Core.Infrastructure;
using TelsaVik.Presentation.Models;
using TelsaVik.Presentation.Platform;
using System.Diagnostics;

namespace TelsaVik.App;

internal sealed class PreviewServices : IClipboardService, IVoiceRecorder, IFocusTracker, IPasteService, IStartupService, IShell, IKeyboardLanguage, ISecretStore, IQuickBarBackend
{
    /// <summary>
    /// Ordinal comparison makes keys case-sensitive, and the stored values are lost when the
    /// process ends.
    /// </summary>
    private readonly Dictionary<string, string> secrets = new(StringComparer.Ordinal);

    /// <summary>
    /// The empty accessors discard every handler, so subscribers are never called back and
    /// unsubscribing is harmless.
    /// </summary>
    public event EventHandler? Changed { add { } remove { } }
    public event EventHandler<float>? Level { add { } remove { } }
    public event EventHandler<VoiceCaptureException>? Stopped { add { } remove { } }
    public bool IsRecording => false;
    public bool IsEnabled { get; private set; }
    public nint PreviousWindow => nint.Zero;
    /// <summary>
    /// A new snapshot is built on each read, so two reads are equal in value but are not the same
    /// instance.
    /// </summary>
    public AccountSnapshot Snapshot => new(false, false, false, null, null, "", false, false, false, 400, 400, "OpenAI", 0);

    public CopiedTextResult TakeFreshCopiedText(TimeSpan maxAge) => CopiedTextResult.None;
    public void MarkHandled(CopiedText copied) { }
    public Task<bool> CopyAsync(string text) => Task.FromResult(true);
    public void Dispose() { }
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    public void RememberForegroundWindow() { }
    public bool RestorePreviousWindow() => false;
    /// <summary>
    /// Because availability is always Blocked and PasteAsync always yields false, no paste path can
    /// succeed.
    /// </summary>
    public PasteAvailability GetAvailability(nint targetWindow) => PasteAvailability.Blocked;
    public Task<bool> PasteAsync(nint targetWindow, CancellationToken cancellationToken = default) => Task.FromResult(false);

    /// <summary>
    /// The failure comes back as a faulted task rather than a synchronous throw, so it only
    /// surfaces when the task is awaited.
    /// </summary>
    public Task StartAsync(TimeSpan maxDuration, CancellationToken cancellationToken = default) =>
        Task.FromException(new VoiceCaptureException(VoiceCaptureError.Unavailable));
    public Task<RecordedAudio?> StopAsync() => Task.FromResult<RecordedAudio?>(null);
    public void Cancel() { }

    public void SetEnabled(bool enabled) => IsEnabled = enabled;
    /// <summary>
    /// Unlike the other members, this has a real effect. Shell execution is needed for the system
    /// to open the URI with its default handler.
    /// </summary>
    public void OpenUri(Uri uri) => Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });

    public string? CurrentInputLanguage(nint window) => null;

    /// <summary>
    /// A missing key yields null. Deleting a missing key does nothing.
    /// </summary>
    public string? Read(string key) => secrets.GetValueOrDefault(key);
    public void Write(string key, string value) => secrets[key] = value;
    public void Delete(string key) => secrets.Remove(key);

    public Task InitializeAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task RefreshAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    /// <summary>
    /// All account operations share one non-retryable error key, so callers should not retry them.
    /// </summary>
    private static Task Unavailable() => Task.FromException(new QuickBarException("app.platform_preview", retryable: false));
    public Task RequestCodeAsync(string email, CancellationToken cancellationToken = default) => Unavailable();
    public Task VerifyAsync(string code, CancellationToken cancellationToken = default) => Unavailable();
    public void UseAnotherEmail() { }
    public Task ResendAsync(CancellationToken cancellationToken = default) => Unavailable();
    public Task SignOutAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task AcceptConsentAsync(CancellationToken cancellationToken = default) => Unavailable();
    public Task<string> GenerateAsync(GenerationRequest request, CancellationToken cancellationToken = default) =>
        Task.FromException<string>(new QuickBarException("app.platform_preview", retryable: false));
    public Task<string> TranscribeAsync(byte[] wav, TimeSpan duration, IReadOnlyList<string> languages, CancellationToken cancellationToken = default) =>
        Task.FromException<string>(new QuickBarException("app.platform_preview", retryable: false));
    /// <summary>
    /// Unlike the other backend calls, this one succeeds, returning a fixed URI.
    /// </summary>
    public Task<Uri> PlansUriAsync(CancellationToken cancellationToken = default) => Task.FromResult(new Uri("https://quickbar.example/payment"));
}
