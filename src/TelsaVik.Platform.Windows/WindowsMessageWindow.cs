/*
 * Owns a hidden message-only window on the thread that creates it and turns its messages into
 * events. A static table maps handles to instances so that the static window procedure can find
 * them. The procedure raises ShowRequested for the registered show message and SuspendOrLock or
 * Resumed for power and session changes. It also passes messages to the internal Message event
 * that the clipboard and hot key services use. VerifyThread lets those services insist on the
 * creating thread, and Dispose undoes the registrations.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TelsaVik.Platform.Windows;

[SupportedOSPlatform("windows")]
public sealed class WindowsMessageWindow : IDisposable
{
    private static readonly Dictionary<nint, WindowsMessageWindow> Windows = [];
    private readonly string className;
    private readonly nint instance;
    /// <summary>
    /// Thread that created the window; VerifyThread checks every caller against it.
    /// </summary>
    private readonly uint thread;
    private readonly uint showMessage;
    private readonly nint suspendRegistration;
    private readonly bool sessionRegistered;

    public nint Handle { get; private set; }

    public event EventHandler? ShowRequested;
    public event EventHandler? SuspendOrLock;
    public event EventHandler? Resumed;
    internal event Action<uint, nint, nint>? Message;

    public unsafe WindowsMessageWindow(string environment)
    {
        ValidateEnvironment(environment);
        // The class name includes the environment, so each environment's window is found under its
        // own name.
        className = ClassName(environment);
        instance = NativeMethods.GetModuleHandle(null);
        thread = NativeMethods.GetCurrentThreadId();
        fixed (char* name = className)
        {
            var windowClass = new NativeMethods.WindowClass
            {
                Size = (uint)sizeof(NativeMethods.WindowClass),
                Procedure = &WindowProcedure,
                Instance = instance,
                ClassName = name,
            };
            if (NativeMethods.RegisterClassEx(&windowClass) == 0)
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            }
        }

        // A message-only window, which WindowsSingleInstance.NotifyExisting finds by its class.
        Handle = NativeMethods.CreateWindowEx(
            0, className, className, 0, 0, 0, 0, 0, NativeMethods.HWND_MESSAGE, 0, instance, 0);
        if (Handle == default)
        {
            var error = Marshal.GetLastPInvokeError();
            // The class is unregistered before throwing, so a later attempt can register it again.
            _ = NativeMethods.UnregisterClass(className, instance);
            throw new Win32Exception(error);
        }

        // Messages sent during CreateWindowEx arrive before this entry exists and go straight to
        // DefWindowProc.
        Windows[Handle] = this;
        showMessage = NativeMethods.RegisterWindowMessage("AIReply.ShowBar");
        // Message-only windows get no broadcasts, so power and session changes are asked for by
        // handle. A registration that fails only loses those events.
        suspendRegistration = NativeMethods.RegisterSuspendResumeNotification(
            Handle, NativeMethods.DEVICE_NOTIFY_WINDOW_HANDLE);
        sessionRegistered = NativeMethods.WTSRegisterSessionNotification(
            Handle, NativeMethods.NOTIFY_FOR_THIS_SESSION);
    }

    internal static string ClassName(string environment) => "AIReply.MessageWindow." + environment;

    internal static void ValidateEnvironment(string environment)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(environment);
        // Up to 64 ASCII letters, digits, '-' or '_': dev-1 passes and prod env throws.
        if (environment.Length > 64 || environment.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_'))
        {
            throw new ArgumentException("Invalid environment identifier.", nameof(environment));
        }
    }

    internal void VerifyThread()
    {
        if (thread != NativeMethods.GetCurrentThreadId())
        {
            throw new InvalidOperationException("Native window services must run on their owning UI thread.");
        }

        ObjectDisposedException.ThrowIf(Handle == default, this);
    }

    [UnmanagedCallersOnly]
    private static nint WindowProcedure(nint window, uint message, nint wParam, nint lParam)
    {
        try
        {
            if (Windows.TryGetValue(window, out var instance))
            {
                // The show request is consumed here and returns 0 without reaching Message or
                // DefWindowProc.
                if (message == instance.showMessage)
                {
                    instance.ShowRequested?.Invoke(instance, EventArgs.Empty);
                    return 0;
                }

                if (message == NativeMethods.WM_POWERBROADCAST && wParam == NativeMethods.PBT_APMSUSPEND ||
                    message == NativeMethods.WM_WTSSESSION_CHANGE && wParam == NativeMethods.WTS_SESSION_LOCK)
                {
                    instance.SuspendOrLock?.Invoke(instance, EventArgs.Empty);
                }

                if (message == NativeMethods.WM_POWERBROADCAST &&
                    wParam is NativeMethods.PBT_APMRESUMESUSPEND or NativeMethods.PBT_APMRESUMEAUTOMATIC ||
                    message == NativeMethods.WM_WTSSESSION_CHANGE && wParam == NativeMethods.WTS_SESSION_UNLOCK)
                {
                    instance.Resumed?.Invoke(instance, EventArgs.Empty);
                }

                // Other messages, power and session ones included, also go to Message; only hot
                // key and clipboard updates are then answered with 0.
                instance.Message?.Invoke(message, wParam, lParam);
                if (message == NativeMethods.WM_HOTKEY || message == NativeMethods.WM_CLIPBOARDUPDATE)
                {
                    return 0;
                }
            }
        }
        catch (Exception exception)
        {
            Trace.TraceError("Native callback: {0} ({1:X8})", exception.GetType().Name, exception.HResult);
        }

        // Unknown handles, unanswered messages and failed callbacks fall through to default
        // processing.
        return NativeMethods.DefWindowProc(window, message, wParam, lParam);
    }

    public void Dispose()
    {
        if (Handle == default)
        {
            return;
        }

        // Only the owning thread may dispose; a second call returns at once.
        VerifyThread();
        if (suspendRegistration != default)
        {
            _ = NativeMethods.UnregisterSuspendResumeNotification(suspendRegistration);
        }

        if (sessionRegistered)
        {
            _ = NativeMethods.WTSUnRegisterSessionNotification(Handle);
        }

        // The table entry is removed before DestroyWindow, so destruction messages get only
        // default processing; clearing Handle makes later VerifyThread calls throw
        // ObjectDisposedException.
        Windows.Remove(Handle);
        _ = NativeMethods.DestroyWindow(Handle);
        Handle = default;
        _ = NativeMethods.UnregisterClass(className, instance);
    }
}
