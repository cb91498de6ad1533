/*
 * Keeps at most one global hot key registered on the message window and raises Pressed when it
 * fires. Register checks the gesture with HotKeyRules and registers it under a fresh id. It drops
 * the old id only after that, so a refused gesture leaves the previous one active. OnMessage
 * ignores every id except the current one.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using TelsaVik.Core.Settings;
using TelsaVik.Presentation.Platform;

namespace TelsaVik.Platform.Windows;

[SupportedOSPlatform("windows")]
public sealed class WindowsHotKeyService : IHotKeyService
{
    private readonly WindowsMessageWindow window;

    private int generation;
    private int currentId;
    private bool disposed;

    public event EventHandler? Pressed;

    public KeyGesture? Current { get; private set; }
    public int LastError { get; private set; }
    internal int CurrentId => currentId;

    public WindowsHotKeyService(WindowsMessageWindow window)
    {
        this.window = window;
        window.Message += OnMessage;
    }

    public HotKeyResult Register(KeyGesture gesture)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        window.VerifyThread();
        if (!HotKeyRules.IsAllowed(gesture))
        {
            return HotKeyResult.Unsupported;
        }

        if (Current == gesture)
        {
            return HotKeyResult.Ok;
        }

        // Ids cycle through 1..0xBFFF: the first call gives 1 % 0xBFFF + 1 = 2, and when
        // generation reaches 0xBFFF the id wraps to 1.
        var nextId = (++generation % 0xBFFF) + 1;
        // Register first so a conflicting save leaves the current binding intact.
        if (!NativeMethods.RegisterHotKey(window.Handle, nextId, (uint)gesture.Modifiers | NativeMethods.MOD_NOREPEAT, gesture.VirtualKey))
        {
            LastError = Marshal.GetLastPInvokeError();
            // LastError keeps the native code for the caller; only the already-registered code has
            // its own result.
            return LastError == NativeMethods.ErrorHotKeyAlreadyRegistered
                ? HotKeyResult.AlreadyRegistered
                : HotKeyResult.Error;
        }

        if (Current is not null)
        {
            NativeMethods.UnregisterHotKey(window.Handle, currentId);
        }

        Current = gesture;
        currentId = nextId;
        LastError = 0;
        return HotKeyResult.Ok;
    }

    public HotKeyResult RegisterSaved(KeyGesture saved)
    {
        var result = HotKeyResult.Error;
        // Candidates are tried in order until one registers; with none, Error is returned,
        // otherwise the last result.
        foreach (var candidate in HotKeyRules.StartupCandidates(saved))
        {
            result = Register(candidate);
            if (result == HotKeyResult.Ok)
            {
                break;
            }
        }

        return result;
    }

    private void OnMessage(uint message, nint wParam, nint lParam)
    {
        if (message == NativeMethods.WM_HOTKEY && !disposed &&
            Current is not null && wParam == currentId)
        {
            Pressed?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Unregister()
    {
        window.VerifyThread();
        if (Current is null)
        {
            return;
        }

        // currentId is left as it is; with Current null, OnMessage ignores presses.
        NativeMethods.UnregisterHotKey(window.Handle, currentId);
        Current = null;
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // Unregister needs the window's thread and a live handle, so this service must be disposed
        // before the window.
        Unregister();
        window.Message -= OnMessage;
        disposed = true;
    }
}
