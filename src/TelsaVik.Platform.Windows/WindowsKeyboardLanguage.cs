/*
 * Maps the keyboard layout of a window's thread to en, ru or kk, or to null for any other
 * language.
 */
using System.Runtime.Versioning;
using TelsaVik.Presentation.Platform;

namespace TelsaVik.Platform.Windows;

public static class KeyboardLanguageMap
{
    public static string? FromLayout(nint layout)
    {
        var value = (ulong)layout;
        var language = (uint)value & 0xFFFF;
        var device = (uint)(value >> 16) & 0xFFFF;
        // A high word starting with 0xE or 0xF is ignored in favour of the low word, and only the
        // low ten bits of the result are matched: 0xF0020409 keeps 0x0409, and 0x09 gives en.
        if (device != 0 && (device & 0xF000) is not (0xE000 or 0xF000))
        {
            language = device;
        }

        return (language & 0x3FF) switch
        {
            0x09 => "en",
            0x19 => "ru",
            0x3F => "kk",
            _ => null
        };
    }
}

[SupportedOSPlatform("windows")]
public sealed class WindowsKeyboardLanguage : IKeyboardLanguage
{
    public string? CurrentInputLanguage(nint window)
    {
        // Without a window, thread id 0 asks for the calling thread's layout.
        var thread = window == default ? 0 : NativeMethods.GetWindowThreadProcessId(window, out _);
        return KeyboardLanguageMap.FromLayout(NativeMethods.GetKeyboardLayout(thread));
    }
}
