/*
 * Declares the Win32 functions, constants and structures that the Windows services call, through
 * source-generated LibraryImport stubs. The entries are grouped by area: window classes and
 * message-only windows, focus and other processes' windows, hot keys and synthesized keyboard
 * input, the clipboard and its global memory blocks, and process tokens and file moves. Several
 * imports take raw pointers, including unmanaged function pointers for window procedures and event
 * hooks, so the class is unsafe. Callers keep and release the memory and handles they pass.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TelsaVik.Platform.Windows;

/// <summary>
/// The Win32 calls of the Windows services. Calls whose callers read the last error set it.
/// </summary>
[SupportedOSPlatform("windows")]
internal static unsafe partial class NativeMethods
{
    /// <summary>
    /// Window messages that the message-only window receives: a hot key press, a clipboard change,
    /// power events and session changes.
    /// </summary>
    public const uint WM_HOTKEY = 0x0312;
    public const uint WM_CLIPBOARDUPDATE = 0x031D;
    public const uint WM_POWERBROADCAST = 0x0218;
    public const uint WM_WTSSESSION_CHANGE = 0x02B1;
    /// <summary>
    /// wParam values of WM_POWERBROADCAST: suspend, and resume by user or automatic resume.
    /// </summary>
    public const int PBT_APMSUSPEND = 0x4;
    public const int PBT_APMRESUMESUSPEND = 0x7;
    public const int PBT_APMRESUMEAUTOMATIC = 0x12;
    /// <summary>
    /// wParam values of WM_WTSSESSION_CHANGE for a locked and an unlocked session.
    /// </summary>
    public const int WTS_SESSION_LOCK = 0x7;
    public const int WTS_SESSION_UNLOCK = 0x8;
    /// <summary>
    /// Modifier flag that stops a held hot key from repeating WM_HOTKEY.
    /// </summary>
    public const uint MOD_NOREPEAT = 0x4000;
    /// <summary>
    /// The last-error value that RegisterHotKey reports when another program already holds the
    /// combination.
    /// </summary>
    public const int ErrorHotKeyAlreadyRegistered = 1409;
    /// <summary>
    /// Clipboard formats for UTF-16 text and for dropped file lists.
    /// </summary>
    public const uint CF_UNICODETEXT = 13;
    public const uint CF_HDROP = 15;
    /// <summary>
    /// GlobalAlloc flag for a movable block, which SetClipboardData requires.
    /// </summary>
    public const uint GMEM_MOVEABLE = 0x2;
    /// <summary>
    /// GetAncestor flags: the root window, or the root of the owner chain.
    /// </summary>
    public const uint GA_ROOT = 2;
    public const uint GA_ROOTOWNER = 3;
    /// <summary>
    /// WinEvent object id meaning the window itself rather than a child object.
    /// </summary>
    public const int OBJID_WINDOW = 0;
    /// <summary>
    /// Used as the parent, it makes CreateWindowEx build a message-only window, which receives
    /// messages but is never shown.
    /// </summary>
    public const nint HWND_MESSAGE = -3;
    /// <summary>
    /// Tells RegisterSuspendResumeNotification that the recipient is a window, so notices arrive as
    /// WM_POWERBROADCAST.
    /// </summary>
    public const uint DEVICE_NOTIFY_WINDOW_HANDLE = 0;
    /// <summary>
    /// Limits WTSRegisterSessionNotification to changes of the current session.
    /// </summary>
    public const uint NOTIFY_FOR_THIS_SESSION = 0;
    /// <summary>
    /// Fires when the foreground window changes. An out-of-context hook gets it on the hooking
    /// thread without loading code into other processes.
    /// </summary>
    public const uint EVENT_SYSTEM_FOREGROUND = 0x3;
    public const uint WINEVENT_OUTOFCONTEXT = 0;
    /// <summary>
    /// The access right to read a token, and the GetTokenInformation class that returns its
    /// integrity level.
    /// </summary>
    public const uint TOKEN_QUERY = 0x8;
    public const int TokenIntegrityLevel = 25;

    /// <summary>
    /// Filled by GetCursorPos in screen coordinates.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Point
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Mirrors the native keyboard input record. SendInput reads this memory directly, so field
    /// order and the pointer-sized ExtraInfo must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }

    /// <summary>
    /// Only here so the union, and so Input, has the size SendInput checks.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int X;
        public int Y;
        public uint Data;
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }

    /// <summary>
    /// Both members start at offset 0, so the union takes the size of the larger MouseInput.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion
    {
        [FieldOffset(0)] private MouseInput mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
    }

    /// <summary>
    /// Type selects which member of the union SendInput reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Input
    {
        public uint Type;
        public InputUnion Data;
    }

    /// <summary>
    /// Mirrors the native extended window class record. Size must hold the struct size before
    /// RegisterClassEx is called.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WindowClass
    {
        public uint Size;
        public uint Style;
        /// <summary>
        /// An unmanaged function pointer, so no delegate has to be kept alive for the window
        /// procedure.
        /// </summary>
        public delegate* unmanaged<nint, uint, nint, nint, nint> Procedure;
        public int ClassExtra;
        public int WindowExtra;
        public nint Instance;
        public nint Icon;
        public nint Cursor;
        public nint Background;
        /// <summary>
        /// Raw character pointers, so the strings must stay fixed in memory during the
        /// RegisterClassEx call.
        /// </summary>
        public char* MenuName;
        public char* ClassName;
        public nint SmallIcon;
    }

    // Windows and messages
    [LibraryImport("user32.dll", EntryPoint = "RegisterClassExW", SetLastError = true)]
    public static partial ushort RegisterClassEx(WindowClass* windowClass);

    [LibraryImport("user32.dll", EntryPoint = "UnregisterClassW", StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool UnregisterClass(string className, nint instance);

    /// <summary>
    /// Returns zero on failure, with the reason in the last error.
    /// </summary>
    [LibraryImport("user32.dll", EntryPoint = "CreateWindowExW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    public static partial nint CreateWindowEx(
        uint exStyle, string className, string? windowName, uint style, int x, int y, int width, int height,
        nint parent, nint menu, nint instance, nint parameter);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool DestroyWindow(nint window);

    /// <summary>
    /// Gives default handling to any message the window procedure does not consume.
    /// </summary>
    [LibraryImport("user32.dll", EntryPoint = "DefWindowProcW")]
    public static partial nint DefWindowProc(nint window, uint message, nint wParam, nint lParam);

    /// <summary>
    /// Returns the same message number for the same name in every process.
    /// </summary>
    [LibraryImport("user32.dll", EntryPoint = "RegisterWindowMessageW", StringMarshalling = StringMarshalling.Utf16)]
    public static partial uint RegisterWindowMessage(string name);

    [LibraryImport("user32.dll", EntryPoint = "PostMessageW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool PostMessage(nint window, uint message, nint wParam, nint lParam);

    /// <summary>
    /// With HWND_MESSAGE as parent, it searches message-only windows.
    /// </summary>
    [LibraryImport("user32.dll", EntryPoint = "FindWindowExW", StringMarshalling = StringMarshalling.Utf16)]
    public static partial nint FindWindowEx(nint parent, nint childAfter, string className, string? windowName);

    /// <summary>
    /// Returns a handle for UnregisterSuspendResumeNotification; zero means failure.
    /// </summary>
    [LibraryImport("user32.dll")]
    public static partial nint RegisterSuspendResumeNotification(nint recipient, uint flags);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool UnregisterSuspendResumeNotification(nint handle);

    [LibraryImport("wtsapi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool WTSRegisterSessionNotification(nint window, uint flags);

    [LibraryImport("wtsapi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool WTSUnRegisterSessionNotification(nint window);

    /// <summary>
    /// A null name gives the module handle of the running executable.
    /// </summary>
    [LibraryImport("kernel32.dll", EntryPoint = "GetModuleHandleW", StringMarshalling = StringMarshalling.Utf16)]
    public static partial nint GetModuleHandle(string? moduleName);

    [LibraryImport("kernel32.dll")]
    public static partial uint GetCurrentThreadId();

    // Focus and windows of other processes
    [LibraryImport("user32.dll")]
    public static partial nint GetForegroundWindow();

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool SetForegroundWindow(nint window);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool AllowSetForegroundWindow(uint processId);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool BringWindowToTop(nint window);

    /// <summary>
    /// Joins or separates the input state of two threads. An attach is undone by calling again with
    /// attachInput false.
    /// </summary>
    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool AttachThreadInput(uint attach, uint attachTo, [MarshalAs(UnmanagedType.Bool)] bool attachInput);

    [LibraryImport("user32.dll")]
    public static partial nint GetAncestor(nint window, uint flags);

    /// <summary>
    /// Returns the owning thread id and writes the owning process id.
    /// </summary>
    [LibraryImport("user32.dll")]
    public static partial uint GetWindowThreadProcessId(nint window, out uint processId);

    /// <summary>
    /// Writes at most maxCount characters, terminator included, into the caller's buffer, and
    /// returns the count copied or 0 on failure.
    /// </summary>
    [LibraryImport("user32.dll", EntryPoint = "GetClassNameW")]
    public static partial int GetClassName(nint window, char* className, int maxCount);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool IsWindow(nint window);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool IsIconic(nint window);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool IsHungAppWindow(nint window);

    /// <summary>
    /// The callback is an unmanaged function pointer. The returned hook stays active until
    /// UnhookWinEvent is called.
    /// </summary>
    [LibraryImport("user32.dll")]
    public static partial nint SetWinEventHook(
        uint eventMin, uint eventMax, nint module,
        delegate* unmanaged<nint, uint, nint, int, int, uint, uint, void> callback,
        uint processId, uint threadId, uint flags);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool UnhookWinEvent(nint hook);

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetCursorPos(out Point point);

    // Keyboard
    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool RegisterHotKey(nint window, int id, uint modifiers, uint virtualKey);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool UnregisterHotKey(nint window, int id);

    /// <summary>
    /// The high bit of the result is set while the key is down.
    /// </summary>
    [LibraryImport("user32.dll")]
    public static partial short GetAsyncKeyState(int virtualKey);

    /// <summary>
    /// A thread id of 0 means the calling thread.
    /// </summary>
    [LibraryImport("user32.dll")]
    public static partial nint GetKeyboardLayout(uint threadId);

    [LibraryImport("user32.dll", EntryPoint = "MapVirtualKeyExW")]
    public static partial uint MapVirtualKeyEx(uint code, uint mapType, nint layout);

    /// <summary>
    /// size must be the size of Input, which the union makes equal to the native record. Returns
    /// how many events were inserted.
    /// </summary>
    [LibraryImport("user32.dll")]
    public static partial uint SendInput(uint count, Input* inputs, int size);

    // Clipboard
    [LibraryImport("user32.dll")]
    public static partial uint GetClipboardSequenceNumber();

    /// <summary>
    /// The same name gives the same format number in every process.
    /// </summary>
    [LibraryImport("user32.dll", EntryPoint = "RegisterClipboardFormatW", StringMarshalling = StringMarshalling.Utf16)]
    public static partial uint RegisterClipboardFormat(string format);

    /// <summary>
    /// Once added, the window receives WM_CLIPBOARDUPDATE on every clipboard change until
    /// RemoveClipboardFormatListener is called.
    /// </summary>
    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool AddClipboardFormatListener(nint window);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool RemoveClipboardFormatListener(nint window);

    [LibraryImport("user32.dll")]
    public static partial nint GetClipboardOwner();

    /// <summary>
    /// Fails while another window holds the clipboard open. Each success must be paired with
    /// CloseClipboard.
    /// </summary>
    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool OpenClipboard(nint owner);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool CloseClipboard();

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool EmptyClipboard();

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool IsClipboardFormatAvailable(uint format);

    /// <summary>
    /// The returned handle stays owned by the clipboard, so it is read through GlobalLock and must
    /// not be freed.
    /// </summary>
    [LibraryImport("user32.dll")]
    public static partial nint GetClipboardData(uint format);

    /// <summary>
    /// On success the system owns memory and it must not be freed; on failure the caller still owns
    /// it.
    /// </summary>
    [LibraryImport("user32.dll")]
    public static partial nint SetClipboardData(uint format, nint memory);

    [LibraryImport("kernel32.dll")]
    public static partial nint GlobalAlloc(uint flags, nuint bytes);

    [LibraryImport("kernel32.dll")]
    public static partial nint GlobalFree(nint memory);

    /// <summary>
    /// The pointer stays valid until the matching GlobalUnlock.
    /// </summary>
    [LibraryImport("kernel32.dll")]
    public static partial void* GlobalLock(nint memory);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GlobalUnlock(nint memory);

    /// <summary>
    /// May report more bytes than were asked for when the block was allocated.
    /// </summary>
    [LibraryImport("kernel32.dll")]
    public static partial nuint GlobalSize(nint memory);

    // Processes, tokens and files
    [LibraryImport("kernel32.dll")]
    public static partial nint OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, uint processId);

    /// <summary>
    /// Returns a pseudo-handle, which needs no CloseHandle.
    /// </summary>
    [LibraryImport("kernel32.dll")]
    public static partial nint GetCurrentProcess();

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool CloseHandle(nint handle);

    /// <summary>
    /// The handle written to token must be closed with CloseHandle.
    /// </summary>
    [LibraryImport("advapi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool OpenProcessToken(nint process, uint access, out nint token);

    /// <summary>
    /// When the buffer is too small, returnLength reports the size that is needed.
    /// </summary>
    [LibraryImport("advapi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetTokenInformation(nint token, int informationClass, void* information, uint length, out uint returnLength);

    /// <summary>
    /// Together with GetSidSubAuthority, reads the last sub-authority of the integrity SID, which
    /// holds the integrity level.
    /// </summary>
    [LibraryImport("advapi32.dll")]
    public static partial byte* GetSidSubAuthorityCount(nint sid);

    [LibraryImport("advapi32.dll")]
    public static partial uint* GetSidSubAuthority(nint sid, uint index);

    /// <summary>
    /// flags take the MOVEFILE options; a failed move leaves its reason in the last error.
    /// </summary>
    [LibraryImport("kernel32.dll", EntryPoint = "MoveFileExW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool MoveFileEx(string existingFileName, string newFileName, uint flags);
}
