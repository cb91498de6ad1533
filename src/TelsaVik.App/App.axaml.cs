/*
 * Boots the desktop app: on a classic desktop lifetime it starts a DesktopHost with the
 * command-line arguments and disposes that host when the application exits.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace TelsaVik.App;

public class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            // Closing windows does not end the process; only an explicit shutdown call does.
            lifetime.ShutdownMode = Avalonia.Controls.ShutdownMode.OnExplicitShutdown;
            var host = new DesktopHost(lifetime);
            lifetime.Exit += (_, _) => host.Dispose();
            host.Start(lifetime.Args ?? []);
        }
        base.OnFrameworkInitializationCompleted();
    }
}
