/*
 * Registers the app to start at sign-in through a per-user Run registry value whose command line
 * runs this executable in background launch mode. Each environment gets its own value name, so
 * environments can be registered side by side. State is read from the Run value together with the
 * StartupApproved entry, which Windows settings control.
 */
using TelsaVik.Presentation.Platform;
using Microsoft.Win32;
using TelsaVik.Core.Resources;
using System.Runtime.Versioning;

namespace TelsaVik.Platform.Windows;

[SupportedOSPlatform("windows")]
public sealed class WindowsStartupService : IStartupService
{
    private const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    private readonly string valueName;
    private readonly string executable;

    public WindowsStartupService(string environment = "production", string? executablePath = null)
    {
        WindowsMessageWindow.ValidateEnvironment(environment);
        // For example, environment "staging" yields the value name "AI Reply (staging)".
        valueName = environment == "production" ? "AI Reply" : "AI Reply (" + environment + ")";
        executable = executablePath ?? Environment.ProcessPath ?? throw new InvalidOperationException("Executable path is unavailable.");
    }

    /// <summary>
    /// Blocked still counts as enabled, because the Run value exists even though StartupApproved
    /// marks it off.
    /// </summary>
    public bool IsEnabled => State != WindowsStartupState.Disabled;
    public WindowsStartupState State
    {
        get
        {
            using RegistryKey? run = Registry.CurrentUser.OpenSubKey(RunPath);
            if (run?.GetValue(valueName) is not string) return WindowsStartupState.Disabled;
            using RegistryKey? approved = Registry.CurrentUser.OpenSubKey(ApprovedPath);
            // A StartupApproved value whose first byte has its lowest bit set reports Blocked; a
            // missing or empty value means Allowed.
            return approved?.GetValue(valueName) is byte[] value && value.Length > 0 && (value[0] & 0b1) != 0
                ? WindowsStartupState.Blocked : WindowsStartupState.Allowed;
        }
    }
    /// <summary>
    /// The path is quoted so any spaces in it survive, and the launch mode follows as a separate
    /// argument.
    /// </summary>
    internal static string CommandLine(string path) => "\"" + path + "\" " + AppGateway.BackgroundLaunchMode;

    public void SetEnabled(bool enabled)
    {
        // Returns early when nothing would change, so enabling a Blocked entry leaves the Run
        // value untouched.
        if (enabled == IsEnabled) return;
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunPath)!;
        if (enabled) key.SetValue(valueName, CommandLine(executable), RegistryValueKind.String);
        else key.DeleteValue(valueName, false);
        // StartupApproved remains user-controlled; no HKLM or elevation is used.
    }

    public void RepairCommandLine()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunPath, writable: true);
        // Rewrites only an existing value whose command differs from the one built for the current
        // executable; a missing entry stays missing.
        if (key?.GetValue(valueName) is string current && current != CommandLine(executable))
            key.SetValue(valueName, CommandLine(executable), RegistryValueKind.String);
    }

    public static void OpenStartupSettings() =>
        new WindowsShell().OpenUri(new Uri("ms-settings:startupapps"));
}
