namespace TelsaVik.Core.Resources;

/// <summary>
/// The command-line flag a launch at sign-in passes, so the program starts hidden in the tray.
/// </summary>
public static class AppGateway
{
    public const string BackgroundLaunchMode = "--background";
}
