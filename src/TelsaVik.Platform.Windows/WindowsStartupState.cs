namespace TelsaVik.Platform.Windows;

/// <summary>
/// Blocked: the Run entry exists, but the user turned it off in Windows' startup settings.
/// </summary>
public enum WindowsStartupState
{
    Disabled,
    Allowed,
    Blocked
}
