/*
 * Defines the settings value types and the store contract that loads and saves AppSettings.
 */
namespace TelsaVik.Core.Settings;

public enum AppearancePreference { System, Light, Dark }
public enum PanelPlacement { Top, Bottom, Remembered }
public enum DictationLanguage { Auto, Ru, Kk, En }

/// <summary>
/// Each modifier is its own bit, so values combine with |; for example, Control | Shift is 6.
/// </summary>
[Flags]
public enum KeyModifiers : uint
{
    None = 0,
    Alt = 1,
    Control = 2,
    Shift = 4,
    Win = 8
}

public interface ISettingsStore
{
    AppSettings Load();
    void Save(AppSettings settings);
}
