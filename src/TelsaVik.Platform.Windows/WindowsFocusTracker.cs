/*
 * Remembers which outside window had the foreground before this app took over, and later brings it
 * back. A foreground WinEvent hook keeps lastReal current, skipping this process's own windows and
 * the listed shell windows. RememberForegroundWindow takes the current foreground window, or
 * lastReal if that one is skipped, and stores its root with its thread and process ids.
 * RestorePreviousWindow reactivates it only while the handle still maps to that thread and
 * process. Activate escalates through three ways of taking the foreground.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using TelsaVik.Presentation.Platform;

namespace TelsaVik.Platform.Windows;

[SupportedOSPlatform("windows")]
public sealed class WindowsFocusTracker : IFocusTracker, IDisposable
{
    // WinEvent callbacks cannot capture an instance, so each hook maps back
    // to its tracker through this static table.
    private static readonly Dictionary<nint, WindowsFocusTracker> Hooks = [];

    private readonly nint hook;
    private nint lastReal;
    /// <summary>
    /// previous is stored with its thread and process ids so that a reused handle now naming a
    /// different window is rejected.
    /// </summary>
    private nint previous;
    private uint previousProcess;
    private uint previousThread;

    public unsafe WindowsFocusTracker()
    {
        // Out of context, so callbacks arrive on this thread's message loop. Without a hook the
        // tracker still works from the current foreground window alone.
        hook = NativeMethods.SetWinEventHook(
            NativeMethods.EVENT_SYSTEM_FOREGROUND, NativeMethods.EVENT_SYSTEM_FOREGROUND, 0,
            &OnForeground, 0, 0, NativeMethods.WINEVENT_OUTOFCONTEXT);
        if (hook != default)
        {
            Hooks[hook] = this;
        }
    }

    /// <summary>
    /// Root of this app's settings window; own windows with its root owner are the only own windows
    /// not skipped.
    /// </summary>
    public nint SettingsWindow { get; set; }

    public nint PreviousWindow => IsPreviousAlive ? previous : default;
    private bool IsPreviousAlive =>
        previous != default && NativeMethods.IsWindow(previous) &&
        NativeMethods.GetWindowThreadProcessId(previous, out var process) == previousThread &&
        process == previousProcess;

    /// <summary>
    /// Exceptions are caught and traced because they must not escape an UnmanagedCallersOnly method
    /// into native code. Only whole-window events for a hook in the table are used.
    /// </summary>
    [UnmanagedCallersOnly]
    private static void OnForeground(
        nint hook, uint eventId, nint window, int objectId, int childId, uint thread, uint time)
    {
        try
        {
            if (objectId == NativeMethods.OBJID_WINDOW && Hooks.TryGetValue(hook, out var tracker))
            {
                tracker.Observe(window);
            }
        }
        catch (Exception exception)
        {
            Trace.TraceError(
                "Focus callback: {0} ({1:X8})",
                exception.GetType().Name,
                exception.HResult);
        }
    }

    private void Observe(nint window)
    {
        if (window != default && !IsTransparent(window))
        {
            // The top-level root is stored, so an event for a child window still records its main
            // window.
            lastReal = NativeMethods.GetAncestor(window, NativeMethods.GA_ROOT);
        }
    }

    private unsafe bool IsTransparent(nint window)
    {
        var root = NativeMethods.GetAncestor(window, NativeMethods.GA_ROOT);
        NativeMethods.GetWindowThreadProcessId(root, out var process);
        if (process == Environment.ProcessId)
        {
            // Own windows are skipped except those sharing the settings window's root owner; with
            // no settings window set, every own window is skipped.
            return SettingsWindow == default ||
                NativeMethods.GetAncestor(root, NativeMethods.GA_ROOTOWNER) !=
                NativeMethods.GetAncestor(SettingsWindow, NativeMethods.GA_ROOTOWNER);
        }

        Span<char> buffer = stackalloc char[256];
        fixed (char* value = buffer)
        {
            var count = NativeMethods.GetClassName(root, value, buffer.Length);
            var name = new string(buffer[..Math.Clamp(count, 0, buffer.Length)]);
            return name is
                "Shell_TrayWnd" or "Shell_SecondaryTrayWnd" or "NotifyIconOverflowWindow" or
                "TopLevelWindowForOverflowXamlIsland" or "Windows.UI.Core.CoreWindow" or
                "Shell_InputSwitchTopLevelWindow" or "XamlExplorerHostIslandWindow" or
                "MultitaskingViewFrame" or "ForegroundStaging";
        }
    }

    public void RememberForegroundWindow()
    {
        var window = NativeMethods.GetForegroundWindow();
        // A skipped or missing foreground window falls back to the last real one the hook saw.
        if (window == default || IsTransparent(window))
        {
            window = lastReal;
        }

        // previous is cleared first, so a failed call leaves nothing to restore rather than an
        // older window.
        previous = default;
        if (window == default || !NativeMethods.IsWindow(window))
        {
            return;
        }

        var root = NativeMethods.GetAncestor(window, NativeMethods.GA_ROOT);
        var thread = NativeMethods.GetWindowThreadProcessId(root, out var process);
        // Windows of this process are never stored as previous.
        if (process == Environment.ProcessId)
        {
            return;
        }

        previous = root;
        previousProcess = process;
        previousThread = thread;
    }

    public bool RestorePreviousWindow() =>
        IsPreviousAlive && !NativeMethods.IsIconic(previous) && Activate(previous);

    /// <summary>
    /// Comparing root owners treats an owned popup of the target as the target itself.
    /// </summary>
    internal static bool IsForeground(nint target) =>
        target != default && NativeMethods.GetAncestor(NativeMethods.GetForegroundWindow(), NativeMethods.GA_ROOTOWNER) ==
        NativeMethods.GetAncestor(target, NativeMethods.GA_ROOTOWNER);

    internal static unsafe bool Activate(nint target)
    {
        if (!NativeMethods.IsWindow(target) || NativeMethods.IsIconic(target))
        {
            return false;
        }

        if (IsForeground(target))
        {
            return true;
        }

        // Ordinary SetForegroundWindow first. If this process is not currently
        // allowed to change foreground, send one empty synthetic input and
        // retry once before attaching to the foreground thread.
        _ = NativeMethods.SetForegroundWindow(target);
        if (IsForeground(target))
        {
            return true;
        }

        NativeMethods.Input input = default;
        _ = NativeMethods.SendInput(1, &input, sizeof(NativeMethods.Input));
        _ = NativeMethods.SetForegroundWindow(target);
        if (IsForeground(target))
        {
            return true;
        }

        var foreground = NativeMethods.GetForegroundWindow();
        // A missing or hung foreground window ends the attempt with false instead of attaching to
        // its thread.
        if (foreground == default || NativeMethods.IsHungAppWindow(foreground))
        {
            return false;
        }

        var currentThread = NativeMethods.GetCurrentThreadId();
        var foregroundThread = NativeMethods.GetWindowThreadProcessId(foreground, out _);
        // Input is attached only when the threads differ, and the finally block undoes it whenever
        // it succeeded.
        var attached = foregroundThread != currentThread &&
            NativeMethods.AttachThreadInput(currentThread, foregroundThread, true);
        try
        {
            _ = NativeMethods.SetForegroundWindow(target);
            _ = NativeMethods.BringWindowToTop(target);
        }
        finally
        {
            if (attached)
            {
                _ = NativeMethods.AttachThreadInput(currentThread, foregroundThread, false);
            }
        }

        // The results of the calls above are ignored; success is judged only by this final
        // foreground check.
        return IsForeground(target);
    }

    public void Dispose()
    {
        if (hook == default)
        {
            return;
        }

        // The table entry is removed before unhooking, so a late callback for this hook finds no
        // tracker.
        Hooks.Remove(hook);
        NativeMethods.UnhookWinEvent(hook);
    }
}
