/*
 * Starts the Avalonia desktop app. On Windows only one instance may run, and a second launch
 * either signals the running one or exits quietly.
 */
using Avalonia;
using TelsaVik.Core.Resources;
using TelsaVik.Platform.Windows;

namespace TelsaVik.App;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        WindowsSingleInstance? instance = null;
        // On other systems no lock is taken, and the instance stays null.
        if (OperatingSystem.IsWindows() && !WindowsSingleInstance.TryAcquire("production", out instance))
        {
            // Background launches exit without signalling, so they never bring the running
            // instance forward.
            if (!args.Contains(AppGateway.BackgroundLaunchMode, StringComparer.Ordinal))
                WindowsSingleInstance.NotifyExisting("production");
            return 0;
        }
        try
        {
            return BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            // The finally block releases the instance lock after the lifetime ends, even if
            // startup throws.
            if (OperatingSystem.IsWindows()) instance?.Dispose();
        }
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont();
}
