/*
 * Holds user preferences with their defaults. Clone returns a separate copy through a shallow
 * memberwise copy, which is enough here because every property is a value type or an immutable
 * string.
 */
namespace TelsaVik.Core.Settings;

public sealed class AppSettings
{
    public KeyGesture Shortcut { get; set; } = KeyGesture.AltSpace;
    public bool OfferCopiedText { get; set; } = true;
    public bool CloseAfterCopy { get; set; } = true;
    public string LastRecipient { get; set; } = "client";
    public PanelPlacement Placement { get; set; }
    public double? RememberedX { get; set; }
    public double? RememberedY { get; set; }
    public AppearancePreference Appearance { get; set; }
    public bool PasteAfterCopy { get; set; }
    public DictationLanguage DictationLanguage { get; set; }
    public bool LaunchAtStartup { get; set; }
    public string InterfaceLanguage { get; set; }

    public AppSettings Clone() => (AppSettings)MemberwiseClone();
}
