/*
 * Describes a hotkey as a Windows virtual-key code plus modifier flags, with record value
 * equality; each preset uses the space key.
 */
namespace TelsaVik.Core.Settings;

public readonly record struct KeyGesture(uint VirtualKey, KeyModifiers Modifiers)
{
    public const uint VkSpace = 0x20;
    public static KeyGesture AltSpace => new(VkSpace, KeyModifiers.Alt);
    public static KeyGesture ControlAltSpace => new(VkSpace, KeyModifiers.Alt | KeyModifiers.Control);
    public static KeyGesture ControlShiftSpace => new(VkSpace, KeyModifiers.Control | KeyModifiers.Shift);
}
