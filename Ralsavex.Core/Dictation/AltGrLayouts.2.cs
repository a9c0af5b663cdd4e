/*
 * Checks every installed keyboard layout for characters typed with Ctrl and Alt together.
 * AnyInstalled lists the layouts, LayoutUsesAltGr scans a fixed set of characters through a lookup
 * for each layout, and NeedsAltGr reads the shift state from each lookup result. Any failure
 * counts as no such layout.
 */
using System.Runtime.InteropServices;

namespace Ralsavex.Core.Dictation;

/// <summary>
/// Detects installed keyboard layouts on which the right Alt key acts as AltGr: while the
/// dictation hotkey is on the right Alt, the characters typed with AltGr can't be entered.
/// </summary>
public static class AltGrLayouts
{
    public const string Warning =
        "На одной из ваших раскладок правый Alt работает как AltGr и набирает дополнительные " +
        "символы. Пока диктовка на правом Alt, эти символы не набрать — выберите правый " +
        "Ctrl или F-клавишу.";

    [DllImport("user32.dll")]
    private static extern int GetKeyboardLayoutList(int nBuff, [Out] IntPtr[]? lpList);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern short VkKeyScanExW(char ch, IntPtr dwhkl);

    /// <summary>The high byte of a VkKeyScanEx result is the shift state; Ctrl (<c>0x02</c>)
    /// and Alt (<c>0x04</c>) together mean the character is typed with AltGr.</summary>
    public static bool NeedsAltGr(short vkKeyScanResult)
    {
        // -1 means no key on the layout types the character, so it can't need AltGr.
        if (vkKeyScanResult == -1)
        {
            return false;
        }

        // For 0x0641 the shift state is 0x06, with both bits set, so the result is true; 0x0141
        // gives 0x01, Shift only, so the result is false.
        var shiftState = (vkKeyScanResult >> 8) & 0xFF;
        return (shiftState & 6) == 6;
    }

    /// <summary>Whether any character from '!' through the end of Latin Extended-B, or one of
    /// the signs €£¥§°µ, needs AltGr on the layout.</summary>
    public static bool LayoutUsesAltGr(Func<char, short> scan)
    {
        for (var ch = '!'; ch <= '\u024F'; ch++)
        {
            if (NeedsAltGr(scan(ch)))
            {
                return true;
            }
        }

        foreach (var ch in "€£¥§°µ")
        {
            if (NeedsAltGr(scan(ch)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Whether any installed keyboard layout types one of the probed characters with
    /// AltGr.</summary>
    public static bool AnyInstalled()
    {
        try
        {
            // A call with size zero and a null buffer returns the number of layouts, which sizes
            // the array.
            var count = GetKeyboardLayoutList(0, null);
            if (count <= 0)
            {
                return false;
            }

            var layouts = new IntPtr[count];
            // Count is replaced by the number of entries actually written, so the loop reads only
            // filled entries.
            count = GetKeyboardLayoutList(count, layouts);
            for (var i = 0; i < count; i++)
            {
                var hkl = layouts[i];
                if (LayoutUsesAltGr(ch => VkKeyScanExW(ch, hkl)))
                {
                    return true;
                }
            }

            return false;
        }
        catch (Exception ex)
        {
            // Any failure is logged at Debug and reported as no AltGr layout.
            Serilog.Log.Debug(ex, "AltGrLayouts: could not read keyboard layouts");
            return false;
        }
    }
}
