/*
 * An immutable value holding one hotkey, a modifier flag set plus a virtual-key code. The flags
 * are ORed, so Ctrl+Alt is 0x0003, and record equality compares both values.
 */
namespace Ralsavex.App.HotKey;

/// <summary>
/// A global hotkey as registered with <c>RegisterHotKey</c> (MOD_* values double as the
/// WPF <c>ModifierKeys</c> values — 1/2/4/8 in both APIs). Carries no OS dependency.
/// </summary>
public sealed record HotKeyDefinition(uint Modifiers, uint VirtualKey)
{
    public const uint MOD_ALT = 0x0001;
    public const uint MOD_CONTROL = 0x0002;
    public const uint MOD_SHIFT = 0x0004;

    /// <summary>The Windows key. Lets recorded shortcuts like Ctrl+Win+R / Alt+Win+F
    /// register through the same path as Ctrl+Alt-only ones.</summary>
    public const uint MOD_WIN = 0x0008;
}
