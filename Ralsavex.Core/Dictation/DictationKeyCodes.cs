/*
 * Virtual-key codes and keyboard-hook flag bits the dictation key handling compares against.
 */
namespace Ralsavex.Core.Dictation;

/// <summary>Win32 virtual-key codes and lParam flags used by dictation.</summary>
public static class DictationKeyCodes
{
    public const int Shift = 0x10;
    public const int Control = 0x11;
    public const int Alt = 0x12;
    public const int Escape = 0x1B;
    public const int Space = 0x20;
    public const int LeftWindows = 0x5B;
    public const int RightWindows = 0x5C;
    public const int F1 = 0x70;
    public const int F24 = 0x87;
    public const int LeftShift = 0xA0;
    public const int RightShift = 0xA1;
    public const int LeftControl = 0xA2;
    public const int RightControl = 0xA3;
    public const int LeftAlt = 0xA4;
    public const int RightAlt = 0xA5;

    /// <summary>lParam bit 24 of a key message: an extended key (the right Alt and Ctrl).</summary>
    public const int ExtendedFlag = 1 << 24;

    /// <summary>lParam bit 30 of a key message: the key was already down (auto-repeat).</summary>
    public const int PreviousKeyStateFlag = 1 << 30;

    /// <summary>Scan code of the right Shift key.</summary>
    public const int RightShiftScan = 0x36;
}
