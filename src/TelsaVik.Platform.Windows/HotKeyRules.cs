/*
 * Validates and formats global hotkey gestures without touching Win32. IsAllowed combines a
 * modifier check, the IsMainKey key test and the Reserved lookup. Display turns any gesture into
 * text such as Ctrl+Shift+F1. StartupCandidates returns an ordered list of gestures to try, with
 * fallbacks only when the saved gesture equals KeyGesture.AltSpace.
 */
using System.Globalization;
using TelsaVik.Core.Settings;

namespace TelsaVik.Platform.Windows;

/// <summary>Pure hotkey validation + display — no Win32, unit-testable.</summary>
public static class HotKeyRules
{
    public static KeyGesture ControlAltShiftSpace =>
        new(KeyGesture.VkSpace, KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Shift);

    /// <summary>
    /// Combinations that IsAllowed rejects even though they pass the modifier and key checks.
    /// Lookup is by whole gesture, so the same key with different modifiers is still permitted.
    /// </summary>
    private static readonly HashSet<KeyGesture> Reserved =
    [
        new(0x43, KeyModifiers.Control), new(0x56, KeyModifiers.Control),
        new(0x58, KeyModifiers.Control), new(0x41, KeyModifiers.Control),
        new(0x5A, KeyModifiers.Control), new(0x59, KeyModifiers.Control),
        new(0x5A, KeyModifiers.Control | KeyModifiers.Shift), new(0x2D, KeyModifiers.Control),
        new(0x09, KeyModifiers.Alt), new(0x09, KeyModifiers.Alt | KeyModifiers.Shift),
        new(0x09, KeyModifiers.Alt | KeyModifiers.Control), new(0x1B, KeyModifiers.Alt),
        new(0x1B, KeyModifiers.Alt | KeyModifiers.Shift),
        new(0x1B, KeyModifiers.Control),
        new(0x09, KeyModifiers.Control), new(0x09, KeyModifiers.Control | KeyModifiers.Shift),
        new(KeyGesture.VkSpace, KeyModifiers.Control),
        new(0x73, KeyModifiers.Alt), new(0x73, KeyModifiers.Control),
        new(0x57, KeyModifiers.Control),
        new(0x1B, KeyModifiers.Control | KeyModifiers.Shift),
        new(0x2E, KeyModifiers.Control | KeyModifiers.Alt),
    ];

    public static bool IsAllowed(KeyGesture gesture)
    {
        KeyModifiers m = gesture.Modifiers;
        // At least one of Control or Alt is required, so a Shift-only or unmodified key is
        // refused.
        if ((m & (KeyModifiers.Control | KeyModifiers.Alt)) == 0) return false;
        // Any bit outside Control, Alt and Shift, such as Win, also refuses the gesture.
        if ((m & ~(KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Shift)) != 0)
        {
            return false;
        }

        return IsMainKey(gesture.VirtualKey) && !Reserved.Contains(gesture);
    }

    /// <summary>
    /// True only for the listed single codes and inclusive ranges. 0x6C and 0x7B fall in gaps
    /// between ranges and are refused.
    /// </summary>
    public static bool IsMainKey(uint key) => key is
        (>= 0x30 and <= 0x39) or (>= 0x41 and <= 0x5A) or (>= 0x60 and <= 0x6B) or (>= 0x6D and <= 0x6F) or
        (>= 0x70 and <= 0x7A) or (>= 0x7C and <= 0x87) or (>= 0xBA and <= 0xC0) or (>= 0xDB and <= 0xDF) or 0xE2 or
        0x08 or 0x09 or 0x0D or 0x1B or 0x20 or 0x2D or 0x2E or 0x23 or 0x24 or 0x13 or 0x21 or 0x22 or
        0x25 or 0x26 or 0x27 or 0x28;

    public static IReadOnlyList<KeyGesture> StartupCandidates(KeyGesture saved)
    {
        // Only an Alt+Space setting gets fallbacks, listed in order: itself, then
        // Control+Alt+Space, then Control+Alt+Shift+Space. Any other saved gesture yields a
        // one-item list.
        return saved == KeyGesture.AltSpace
            ? [saved, KeyGesture.ControlAltSpace, ControlAltShiftSpace]
            : [saved];
    }

    public static string Display(KeyGesture gesture)
    {
        // Prefixes always appear in Win, Ctrl, Alt, Shift order, whatever order the flags were
        // combined in.
        string p = ((gesture.Modifiers & KeyModifiers.Win) != 0 ? "Win+" : "")
                 + ((gesture.Modifiers & KeyModifiers.Control) != 0 ? "Ctrl+" : "")
                 + ((gesture.Modifiers & KeyModifiers.Alt) != 0 ? "Alt+" : "")
                 + ((gesture.Modifiers & KeyModifiers.Shift) != 0 ? "Shift+" : "");
        uint key = gesture.VirtualKey;
        // F keys count up from 0x70, so 0x70 gives F1 and 0x87 gives F24. Numpad digits count from
        // 0x60, so 0x63 gives Num 3. Digit and letter codes become the matching ASCII character. A
        // code that IsMainKey accepts but this switch lacks, such as 0xDF, falls to the default
        // and shows as Key 223.
        string k = key switch
        {
            (>= 0x70 and <= 0x87) => "F" + (key - 0x6F).ToString(CultureInfo.InvariantCulture),
            (>= 0x60 and <= 0x69) => "Num " + (key - 0x60).ToString(CultureInfo.InvariantCulture),
            0x6A => "Num *", 0x6B => "Num +", 0x6D => "Num -", 0x6E => "Num .", 0x6F => "Num /",
            0x30 or 0x31 or 0x32 or 0x33 or 0x34 or 0x35 or 0x36 or 0x37 or 0x38 or 0x39 or
            0x41 or 0x42 or 0x43 or 0x44 or 0x45 or 0x46 or 0x47 or 0x48 or 0x49 or 0x4A or
            0x4B or 0x4C or 0x4D or 0x4E or 0x4F or 0x50 or 0x51 or 0x52 or 0x53 or 0x54 or
            0x55 or 0x56 or 0x57 or 0x58 or 0x59 or 0x5A => ((char)key).ToString(),
            0x20 => "Space", 0x0D => "Enter", 0x09 => "Tab", 0x1B => "Esc", 0x08 => "Backspace",
            0x2D => "Insert", 0x2E => "Delete", 0x24 => "Home", 0x23 => "End",
            0x21 => "PgUp", 0x22 => "PgDn", 0x25 => "←", 0x26 => "↑", 0x27 => "→", 0x28 => "↓",
            0x13 => "Pause",
            0xBA => ";", 0xBB => "=", 0xBC => ",", 0xBD => "-", 0xBE => ".", 0xBF => "/",
            0xC0 => "`", 0xDB => "[", 0xDC or 0xE2 => "\\", 0xDD => "]", 0xDE => "'",
            _ => "Key " + key.ToString(CultureInfo.InvariantCulture),
        };
        // Example: Control|Shift with key 0x70 returns Ctrl+Shift+F1.
        return p + k;
    }
}
