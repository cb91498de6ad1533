/*
 * Describes the running app (backend address, version, build, OS version and CPU architecture) and
 * builds the user-agent string from those values. `Current` reads them from the entry assembly and
 * the runtime, and falls back to the production backend when no address is given.
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;

namespace TelsaVik.Core.Infrastructure;

public sealed record AppInfo(
    Uri BackendBaseUrl,
    string Version,
    string Build,
    string OsVersion,
    string Architecture)
{
    public static readonly Uri ProductionBackend = new("https://backend.example/");
    public const string Platform = "windows";
    public string UserAgent =>
        $"GalraFen-Windows/{Version} ({Build}; Windows {OsVersion}; {Architecture})";

    public static AppInfo Current(Uri? backend = null)
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(AppInfo).Assembly;
        var version = assembly.GetName().Version ?? new Version(1, 0, 0, 0);
        // The text after `+` in the informational version is dropped, so `1.4.2+abc` becomes
        // `1.4.2`. When the attribute is missing, the version falls back to major.minor.build of
        // the assembly version.
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion?.Split('+')[0];
        var build = version.Revision > 0
            ? version.Revision.ToString(CultureInfo.InvariantCulture) : "1";
        return new AppInfo(
            backend ?? ProductionBackend,
            informational ?? $"{version.Major}.{version.Minor}.{version.Build}",
            build,
            Environment.OSVersion.Version.ToString(),
            RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant());
    }
}
