/*
 * Covers the pure rules inside Windows-only classes. These are which hot-key gestures may be
 * registered and how they are shown, which gestures are tried at startup, and how a keyboard
 * layout handle maps to a UI language code. They also cover the startup command line and how
 * secret-store keys become file names. Key values are Windows virtual-key codes.
 */
using TelsaVik.Core.Settings;
using TelsaVik.Platform.Windows;
using Xunit;

namespace TelsaVik.Tests.Windows;

// These members are pure string and number rules; their classes are Windows-only for their other members.
#pragma warning disable CA1416

public class WindowsRulesTests
{
    private const KeyModifiers Ctrl = KeyModifiers.Control, Alt = KeyModifiers.Alt, Shift = KeyModifiers.Shift, Win = KeyModifiers.Win;

    /// <summary>
    /// Reserved combinations are matched on the exact modifier set, and Win together with Ctrl is
    /// refused.
    /// </summary>
    [Theory]
    [InlineData(0x20u, Alt, true)]                 // the default, Alt+Space
    [InlineData(0x5Au, Ctrl | Alt, true)]          // Ctrl+Z is reserved only with exactly Ctrl
    [InlineData(0x70u, Ctrl | Shift, true)]
    [InlineData(0x43u, Ctrl, false)]               // Ctrl+C
    [InlineData(0x5Au, Ctrl | Shift, false)]       // Ctrl+Shift+Z
    [InlineData(0x2Eu, Ctrl | Alt, false)]         // Ctrl+Alt+Delete
    [InlineData(0x41u, Shift, false)]              // needs Ctrl or Alt
    [InlineData(0x41u, Ctrl | Win, false)]
    [InlineData(0x7Bu, Ctrl | Alt, false)]         // F12 is not a main key
    [InlineData(0x10u, Ctrl | Alt, false)]         // a modifier key alone
    public void HotKeyRulesAllowOnlyFreeGesturesWithControlOrAlt(uint key, KeyModifiers modifiers, bool allowed) =>
        Assert.Equal(allowed, HotKeyRules.IsAllowed(new KeyGesture(key, modifiers)));

    /// <summary>
    /// Only the default Alt+Space gets fallbacks, tried in order with Ctrl and then Ctrl+Shift
    /// added; any other gesture is tried alone.
    /// </summary>
    [Fact]
    public void HotKeyRulesFallBackOnlyFromAltSpace()
    {
        Assert.Equal([KeyGesture.AltSpace, KeyGesture.ControlAltSpace, HotKeyRules.ControlAltShiftSpace],
            HotKeyRules.StartupCandidates(KeyGesture.AltSpace));
        Assert.Equal([KeyGesture.ControlShiftSpace], HotKeyRules.StartupCandidates(KeyGesture.ControlShiftSpace));
    }

    /// <summary>
    /// Modifiers are shown in the order Win, Ctrl, Alt, Shift whatever the flag order. A code with
    /// no name is shown as Key and its decimal value, as 255 is.
    /// </summary>
    [Theory]
    [InlineData(0x41u, Ctrl | Alt, "Ctrl+Alt+A")]
    [InlineData(0x70u, Win | Ctrl | Alt | Shift, "Win+Ctrl+Alt+Shift+F1")]
    [InlineData(0x87u, Alt, "Alt+F24")]
    [InlineData(0x60u, Ctrl, "Ctrl+Num 0")]
    [InlineData(0x20u, Alt, "Alt+Space")]
    [InlineData(0xE2u, Ctrl, "Ctrl+\\")]
    [InlineData(0xFFu, Alt, "Alt+Key 255")]
    public void HotKeyRulesDisplayGestures(uint key, KeyModifiers modifiers, string text) =>
        Assert.Equal(text, HotKeyRules.Display(new KeyGesture(key, modifiers)));

    /// <summary>
    /// The language comes from the high word when it holds a known language and otherwise from the
    /// low word. The sign-extended 64-bit handle maps like its 32-bit form, and an unknown language
    /// or zero gives null.
    /// </summary>
    [Theory]
    [InlineData(0x04090409L, "en")]
    [InlineData(0x08090809L, "en")]                // English (UK): any English sublanguage
    [InlineData(0x04190419L, "ru")]
    [InlineData(0x043F043FL, "kk")]
    [InlineData(0x04190409L, "ru")]                // a real language in the high word wins
    [InlineData(0xF0020419L, "ru")]                // an 0xF… device id does not
    [InlineData(0xE0010409L, "en")]                // nor an 0xE… one
    [InlineData(unchecked((long)0xFFFFFFFFF0020419UL), "ru")]
    [InlineData(0x04070407L, null)]                // German
    [InlineData(0L, null)]
    public void KeyboardLayoutMapsToLanguage(long layout, string? language) =>
        Assert.Equal(language, KeyboardLanguageMap.FromLayout((nint)layout));

    /// <summary>
    /// The path is wrapped in quotes, which keeps a path with a space as one argument, and
    /// --background follows it.
    /// </summary>
    [Fact]
    public void StartupCommandLineQuotesThePathAndStartsInBackground() =>
        Assert.Equal("\"C:\\Apps\\AI Reply.exe\" --background", WindowsStartupService.CommandLine(@"C:\Apps\AI Reply.exe"));

    [Fact]
    public void SecretFileNameIsAHashThatTellsKeysApartAndAllowsTheLongestKey()
    {
        // The name is 64 lower-case hex characters plus .bin. It is the same for the same key and
        // differs for keys that differ only in case.
        var name = WindowsSecretStore.FileName("session/refresh_token");
        Assert.Matches("^[0-9a-f]{64}\\.bin$", name);
        Assert.Equal(name, WindowsSecretStore.FileName("session/refresh_token"));
        Assert.NotEqual(WindowsSecretStore.FileName("session"), WindowsSecretStore.FileName("Session"));
        // Segments of 64, 64 and 30 characters joined by two slashes make 160, the longest key
        // accepted; one more character is refused below.
        var longest = new string('a', 64) + "/" + new string('b', 64) + "/" + new string('c', 30);
        Assert.Equal(160, longest.Length);
        Assert.EndsWith(".bin", WindowsSecretStore.FileName(longest));
    }

    /// <summary>
    /// Refused shapes include null or blank keys, empty segments, leading or trailing slashes,
    /// segments starting with a dot, spaces, Cyrillic letters and backslashes. So are a single
    /// 65-character segment in an otherwise short key and a 161-character key.
    /// </summary>
    public static TheoryData<string?> InvalidKeys => new()
    {
        null, "", "  ", "a//b", "/a", "a/", ".hidden", "a/../b", "a/./b", "a b", "ключ", "a\\b",
        new string('a', 65),
        new string('a', 64) + "/" + new string('b', 64) + "/" + new string('c', 31),
    };

    [Theory]
    [MemberData(nameof(InvalidKeys))]
    public void SecretFileNameRejectsInvalidKeys(string? key) =>
        Assert.ThrowsAny<ArgumentException>(() => WindowsSecretStore.FileName(key!));
}
