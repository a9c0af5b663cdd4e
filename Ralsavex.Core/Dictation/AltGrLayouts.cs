/*
 * Checks whether any installed keyboard layout puts ordinary characters under the AltGr chord.
 * AnyInstalled lists the layout handles and, for each one, asks LayoutUsesAltGr to scan a fixed
 * character range. NeedsAltGr tests the shift-state byte of each key-scan result, and the first
 * hit ends the search. The scan function is passed in, so the check can run without real layouts.
 */
using System.Runtime.InteropServices;
using Serilog;

namespace Ralsavex.Core.Dictation;

/// <summary>
/// Detection of AltGr-type international layouts: on a layout where
/// right Alt produces AltGr, "clean" right-Alt dictation silently loses the AltGr symbols. A
/// layout belongs to this class iff a characteristic set of ordinary symbol codepoints maps
/// to a Win32 key scan that needs the AltGr shift state (VK_MENU | VK_CONTROL; the shift
/// state bits are shift=1, ctrl=2, alt=4, hankaku=8).
/// </summary>
public static class AltGrLayouts
{
    /// <summary>The Russian user-facing warning, verbatim.</summary>
    public const string Warning =
        "На одной из ваших раскладок правый Alt работает как AltGr и набирает дополнительные " +
        "символы. Пока диктовка на правом Alt, эти символы не набрать — выберите правый Ctrl " +
        "или F-клавишу.";

    [DllImport("user32.dll", EntryPoint = "GetKeyboardLayoutList")]
    private static extern int GetKeyboardLayoutList(int nBuff, [Out] IntPtr[]? lpList);

    [DllImport("user32.dll", EntryPoint = "VkKeyScanExW", CharSet = CharSet.Unicode)]
    private static extern short VkKeyScanExW(char ch, IntPtr dwhkl);

    /// <summary>True iff the scan result requires the AltGr chord (VK_MENU | VK_CONTROL).</summary>
    public static bool NeedsAltGr(short vkKeyScanResult)
    {
        // This guard is needed because -1 shifted right keeps its sign, so its high byte would be
        // 0xFF and look like an AltGr chord.
        if (vkKeyScanResult == -1) return false;       // no key produces this character
        var shift = (vkKeyScanResult >> 8) & 0xFF;     // HIBYTE: shift state bits
        // For example, 0x0645 has high byte 6 and needs AltGr, while 0x0241 has high byte 2, Ctrl
        // alone, and does not.
        return (shift & 0x6) == 0x6;                   // VK_CONTROL(2) + VK_MENU(4)
    }

    /// <summary>True iff any probed character needs AltGr under this layout: everything from
    /// '!' through Latin Extended-B, plus the symbols 4-level layouts put under AltGr
    /// (€ £ ¥ § ° µ).</summary>
    public static bool LayoutUsesAltGr(Func<char, short> scan)
    {
        foreach (var c in ProbeRange())
        {
            if (NeedsAltGr(scan(c))) return true;
        }

        return false;
    }

    /// <summary>True iff any installed keyboard layout uses AltGr; a failed read counts as no.</summary>
    public static bool AnyInstalled()
    {
        try
        {
            // A zero-size buffer asks only for the count. The second call fills the array, and its
            // return value bounds the loop.
            var count = GetKeyboardLayoutList(0, null);
            if (count <= 0) return false;

            var layouts = new IntPtr[count];
            count = GetKeyboardLayoutList(count, layouts);
            for (var i = 0; i < count; i++)
            {
                var hkl = layouts[i];
                // hkl is a fresh local on each iteration, so the lambda scans the current layout.
                if (LayoutUsesAltGr(c => VkKeyScanExW(c, hkl))) return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            // The failure is logged only at Debug, so a machine whose layouts can't be read leaves
            // no warning-level trace.
            Log.Debug(ex, "AltGrLayouts: could not read keyboard layouts");
            return false;
        }
    }

    private static IEnumerable<char> ProbeRange()
    {
        // Printable ASCII through the end of Latin Extended-B.
        for (char c = '!'; c <= '\u024F'; c++) yield return c;

        // Symbols that 4-level layouts commonly place under AltGr.
        var curated = "€£¥§°µ";
        foreach (var c in curated) yield return c;
    }
}
