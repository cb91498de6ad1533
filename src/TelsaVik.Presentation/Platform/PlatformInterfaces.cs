using TelsaVik.Core.Settings;

namespace TelsaVik.Presentation.Platform;

/// <summary>Accepted carries the copied text; RejectedPrivacy marks content its owner kept private.</summary>
public enum CopiedTextStatus { None, Accepted, RejectedPrivacy }

public enum HotKeyResult { Ok, Unsupported, AlreadyRegistered, Error }

/// <summary>Failed covers a device that stops or errors while recording.</summary>
public enum VoiceCaptureError { Unavailable, NoInputDevice, PermissionDenied, Failed }

/// <summary>Stale means the target is no longer the window focused before the bar.</summary>
public enum PasteAvailability { Available, Unavailable, Stale, Blocked }

public interface IClipboardService : IDisposable
{
    CopiedTextResult TakeFreshCopiedText(TimeSpan maxAge);
    void MarkHandled(CopiedText copied);
    Task<bool> CopyAsync(string text);
}

/// <summary>Stopped carries null for a clean stop, such as reaching the maximum duration.</summary>
public interface IVoiceRecorder : IAsyncDisposable
{
    event EventHandler<float>? Level;
    event EventHandler<VoiceCaptureException?>? Stopped;
    bool IsRecording { get; }
    Task StartAsync(TimeSpan maxDuration, CancellationToken cancellationToken = default);
    Task<RecordedAudio?> StopAsync();
    void Cancel();
}

public interface IFocusTracker
{
    nint PreviousWindow { get; }
    void RememberForegroundWindow();
    bool RestorePreviousWindow();
}

public interface IPasteService
{
    PasteAvailability GetAvailability(nint targetWindow);
    Task<bool> PasteAsync(nint targetWindow, CancellationToken cancellationToken = default);
}

public interface IStartupService
{
    bool IsEnabled { get; }
    void SetEnabled(bool enabled);
}

public interface IShell
{
    void OpenUri(Uri uri);
}

public interface IKeyboardLanguage
{
    string? CurrentInputLanguage(nint window);
}

public interface IHotKeyService : IDisposable
{
    event EventHandler? Pressed;
    KeyGesture? Current { get; }
    HotKeyResult Register(KeyGesture gesture);
    void Unregister();
}

public interface IUiDispatcher
{
    bool CheckAccess();
    void Post(Action action);
    Task InvokeAsync(Func<Task> action);
}
