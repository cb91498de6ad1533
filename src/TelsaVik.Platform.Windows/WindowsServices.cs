/*
 * Provides the Windows versions of the app's platform services. These paste into a previously
 * focused window by injecting Ctrl+V, encrypt arbitrary bytes and per-key secret files with DPAPI,
 * open allowed URIs through the shell, and keep one instance per environment with a per-session
 * mutex. Paste checks run twice, once before the target is activated and again right before
 * injection, because focus, window state and held keys can change during the waits. The secret
 * store and the single-instance code validate the environment name through WindowsMessageWindow
 * before putting it into paths and object names.
 */
using TelsaVik.Core.Infrastructure;
using TelsaVik.Presentation.Platform;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace TelsaVik.Platform.Windows;

[SupportedOSPlatform("windows")]
public sealed partial class WindowsPasteService : IPasteService
{
    private readonly IFocusTracker _focus;

    public WindowsPasteService(IFocusTracker focus) => _focus = focus;

    public PasteAvailability GetAvailability(nint targetWindow)
    {
        // Stale means the target no longer matches the focus tracker's previous window, or it was
        // destroyed or minimized; Unavailable covers process access and integrity failures
        // instead.
        if (targetWindow == 0 || targetWindow != _focus.PreviousWindow ||
            !NativeMethods.IsWindow(targetWindow) || NativeMethods.IsIconic(targetWindow))
            return PasteAvailability.Stale;
        _ = NativeMethods.GetWindowThreadProcessId(targetWindow, out uint processId);
        nint process = NativeMethods.OpenProcess(0x1000, false, processId);
        if (process == 0)
            return PasteAvailability.Unavailable;
        try {
            // Pasting is allowed only when the target's integrity value is no higher than this
            // process's; an unknown value on either side yields Unavailable.
            uint? target = Integrity(process);
            uint? current = Integrity(NativeMethods.GetCurrentProcess());
            return target.HasValue && current.HasValue && target <= current ? PasteAvailability.Available : PasteAvailability.Unavailable;
        } finally { _ = NativeMethods.CloseHandle(process); }
    }

    public async Task<bool> PasteAsync(nint targetWindow, CancellationToken cancellationToken = default)
    {
        // Availability is checked before focus is touched, so a stale or higher-integrity target
        // is never activated.
        if (GetAvailability(targetWindow) != PasteAvailability.Available || cancellationToken.IsCancellationRequested) return false;
        _ = WindowsFocusTracker.Activate(targetWindow);
        try
        {
            bool activated = false;
            // Poll up to 12 times at 50 ms, about 600 ms, for the target to become foreground, and
            // give up rather than type into some other window.
            for (int attempt = 0; attempt < 12; attempt++)
            {
                if (WindowsFocusTracker.IsForeground(targetWindow)) { activated = true; break; }
                await Task.Delay(50, cancellationToken);
            }
            if (!activated) return false;

            // After activation, wait another 50 ms, then up to 600 ms for the user to release
            // Shift, Control, Alt or a Windows key, since a held modifier would combine with the
            // injected keys.
            await Task.Delay(50, cancellationToken);
            for (int attempt = 0; attempt < 12 && ModifiersHeld(); attempt++)
                await Task.Delay(50, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // Everything is rechecked after the waits; a focus change, a still-held key, or a
            // target that became stale or unavailable aborts without sending.
            if (ModifiersHeld() || !WindowsFocusTracker.IsForeground(targetWindow) ||
                GetAvailability(targetWindow) != PasteAvailability.Available) return false;
            return SendControlV(targetWindow);
        }
        catch (OperationCanceledException) { return false; }
    }

    /// <summary>
    /// Virtual-key codes for Shift, Control, Alt and the left and right Windows keys;
    /// GetAsyncKeyState returns a negative value while a key is down.
    /// </summary>
    private static readonly int[] ModifierKeys = [0x10, 0x11, 0x12, 0x5B, 0x5C];
    private static bool ModifiersHeld() => ModifierKeys.Any(key => NativeMethods.GetAsyncKeyState(key) < 0);

    /// <summary>
    /// Builds four keyboard events in press order: Control down, V down, V up, Control up. Flag 2
    /// marks key-up, and scan codes come from the given keyboard layout. Every event carries the
    /// same ExtraInfo value.
    /// </summary>
    internal static NativeMethods.Input[] CreateControlVInputs(nint layout)
    {
        static NativeMethods.Input Key(ushort key, ushort scan, uint flags) => new()
        {
            Type = 1,
            Data = new NativeMethods.InputUnion
            {
                Keyboard = new NativeMethods.KeyboardInput
                {
                    VirtualKey = key,
                    Scan = scan,
                    Flags = flags,
                    ExtraInfo = 0x41495270
                }
            }
        };
        ushort controlScan = (ushort)NativeMethods.MapVirtualKeyEx(0x11, 0, layout);
        ushort vScan = (ushort)NativeMethods.MapVirtualKeyEx(0x56, 0, layout);
        return [
            Key(0x11, controlScan, 0), Key(0x56, vScan, 0),
            Key(0x56, vScan, 2), Key(0x11, controlScan, 2)
        ];
    }

    private static unsafe bool SendControlV(nint target)
    {
        // The layout is looked up for the thread that owns the target window, not for this
        // process.
        var inputs = CreateControlVInputs(NativeMethods.GetKeyboardLayout(NativeMethods.GetWindowThreadProcessId(target, out uint _)));
        fixed (NativeMethods.Input* ptr = inputs)
        {
            // SendInput returns how many events it inserted; if not all four went in, the final
            // Control key-up is sent alone so a partial injection does not leave Control logically
            // held, and false is returned.
            if (NativeMethods.SendInput((uint)inputs.Length, ptr, sizeof(NativeMethods.Input)) == inputs.Length) return true;
            NativeMethods.Input release = inputs[^1];
            _ = NativeMethods.SendInput(1, &release, sizeof(NativeMethods.Input));
            return false;
        }
    }
}

[SupportedOSPlatform("windows")]
public sealed class WindowsDataProtector : IDataProtector
{
    /// <summary>
    /// The purpose string's UTF-8 bytes serve as DPAPI entropy, so data protected under one purpose
    /// fails to unprotect under another.
    /// </summary>
    private readonly byte[] entropy;
    public WindowsDataProtector(string purpose) => entropy = System.Text.Encoding.UTF8.GetBytes(purpose);
    public byte[] Protect(ReadOnlySpan<byte> plaintext)
    {
        // The plaintext is copied into an array for ProtectedData, and the copy is zeroed whether
        // or not protection succeeds.
        byte[] copy = plaintext.ToArray();
        try { return ProtectedData.Protect(copy, entropy, DataProtectionScope.CurrentUser); }
        finally { CryptographicOperations.ZeroMemory(copy); }
    }
    public byte[] Unprotect(ReadOnlySpan<byte> protectedData) => ProtectedData.Unprotect(protectedData.ToArray(), entropy, DataProtectionScope.CurrentUser);
}

[SupportedOSPlatform("windows")]
public sealed class WindowsSecretStore : ISecretStore
{
    private readonly string environment;
    private readonly string directory;
    /// <summary>
    /// Serializes file operations among callers of this one instance.
    /// </summary>
    private readonly Lock gate = new();
    public WindowsSecretStore(string environment = "production", string? rootDirectory = null)
    {
        WindowsMessageWindow.ValidateEnvironment(environment);
        this.environment = environment;
        // Secrets live under root/environment/secure, so each environment keeps separate files.
        string root = rootDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AI Reply");
        directory = Path.Combine(root, environment, "secure");
    }
    internal static string FileName(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        // Keys are at most 160 characters of '/'-separated segments, each 1 to 64 ASCII letters,
        // digits, '.', '-' or '_' and starting with a letter or digit; for example "a/b" passes
        // while "a//b" throws on its empty segment.
        if (key.Length > 160 || key.Split('/').Any(segment => segment.Length is 0 or > 64 ||
            !char.IsAsciiLetterOrDigit(segment[0]) || segment.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '.' and not '-' and not '_') ||
            segment is "." or ".."))
            throw new ArgumentException("Invalid secret key.", nameof(key));
        // The file name is the lowercase hex SHA-256 of the key plus ".bin", so names have a fixed
        // length and do not contain the key.
        return Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key))) + ".bin";
    }
    public string? Read(string key)
    {
        string path = Path.Combine(directory, FileName(key));
        using var _ = gate.EnterScope();
        byte[]? value = null;
        try
        {
            // A missing file, undecryptable data, or an I/O or access error all read as null, so
            // callers cannot tell an absent secret from an unreadable one; decrypted bytes are
            // zeroed in every case.
            if (!File.Exists(path)) return null;
            value = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy(key), DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(value);
        }
        catch (Exception exception) when (exception is CryptographicException or IOException or UnauthorizedAccessException)
        { return null; }
        finally { if (value is not null) CryptographicOperations.ZeroMemory(value); }
    }
    public void Write(string key, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        string path = Path.Combine(directory, FileName(key));
        using var _ = gate.EnterScope();
        Directory.CreateDirectory(directory);
        byte[] plaintext = System.Text.Encoding.UTF8.GetBytes(value);
        // Encrypted bytes go first to a uniquely named temp file that is flushed to disk, then
        // moved over the target with replace-existing and write-through flags, so the target file
        // is not left half-written.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            byte[] protectedData = ProtectedData.Protect(plaintext, Entropy(key), DataProtectionScope.CurrentUser);
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(protectedData);
                stream.Flush(true);
            }
            if (!NativeMethods.MoveFileEx(temp, path, 0x1 | 0x8))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastPInvokeError());
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
            // If the move failed or never ran, the temp file is removed; the plaintext bytes are
            // zeroed in all cases.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
    public void Delete(string key)
    {
        string path = Path.Combine(directory, FileName(key));
        using var _ = gate.EnterScope();
        // File.Delete does not throw when the file is absent, so deleting an unknown key is a
        // no-op.
        File.Delete(path);
    }
    /// <summary>
    /// Entropy ties each ciphertext to its environment and key, so a file copied under another key
    /// or environment fails to decrypt and reads as null.
    /// </summary>
    private byte[] Entropy(string key) => System.Text.Encoding.UTF8.GetBytes($"AIReply/{environment}/{key}/v1");
}

[SupportedOSPlatform("windows")]
public sealed class WindowsShell : IShell
{
    public void OpenUri(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        // Only absolute http, https, ms-settings and mailto URIs reach the shell; anything else,
        // such as a file path, throws.
        if (!uri.IsAbsoluteUri || uri.Scheme is not ("https" or "http" or "ms-settings" or "mailto"))
            throw new ArgumentException("Unsupported URI scheme.", nameof(uri));
        // UseShellExecute hands the URI to its registered handler; any returned Process is
        // disposed at once without waiting.
        using var process = Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }
}

[SupportedOSPlatform("windows")]
public sealed class WindowsSingleInstance : IDisposable
{
    private readonly Mutex mutex;
    private WindowsSingleInstance(Mutex mutex) => this.mutex = mutex;
    public static bool TryAcquire(string environment, out WindowsSingleInstance? instance)
    {
        WindowsMessageWindow.ValidateEnvironment(environment);
        // The mutex is never owned. Its existence under the session-scoped Local\ prefix marks a
        // running instance for this environment, and it stays alive until Dispose.
        var mutex = new Mutex(false, @"Local\AIReply-" + environment, out bool created);
        if (!created) { mutex.Dispose(); instance = null; return false; }
        instance = new WindowsSingleInstance(mutex); return true;
    }

    public static void NotifyExisting(string environment)
    {
        WindowsMessageWindow.ValidateEnvironment(environment);
        // Window creation can race a second process briefly.
        uint message = NativeMethods.RegisterWindowMessage("AIReply.ShowBar");
        // Retries 20 times at 100 ms, about two seconds, then returns silently if no window
        // appears.
        for (int attempt = 0; attempt < 20; attempt++)
        {
            // Parent HWND_MESSAGE restricts the search to message-only windows.
            nint target = NativeMethods.FindWindowEx(NativeMethods.HWND_MESSAGE, 0, WindowsMessageWindow.ClassName(environment), null);
            if (target != 0)
            {
                _ = NativeMethods.GetWindowThreadProcessId(target, out uint targetProcess);
                // Granting the target's process foreground rights lets it bring itself forward
                // when it handles the posted message.
                _ = NativeMethods.AllowSetForegroundWindow(targetProcess);
                _ = NativeMethods.PostMessage(target, message, 0, 0);
                return;
            }
            Thread.Sleep(100);
        }
    }

    public void Dispose() => mutex.Dispose();
}
