/*
 * Reads the mouse cursor's screen position, throwing Win32Exception with the native error code
 * when the call fails.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TelsaVik.Platform.Windows;

[SupportedOSPlatform("windows")]
public static class WindowsDesktop
{
    public static (int X, int Y) CursorPosition()
    {
        if (!NativeMethods.GetCursorPos(out var point))
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        }

        return (point.X, point.Y);
    }
}
