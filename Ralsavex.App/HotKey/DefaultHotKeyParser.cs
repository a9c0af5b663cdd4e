/*
 * Turns shortcut text into a HotKeyDefinition made of modifier flags and one virtual-key code.
 * TryParse splits the text on '+' and trims each token. It ORs the modifier words into a flag set,
 * matching case-insensitively, and hands the one remaining token to TryParseKey. Only after a full
 * parse does it apply the refusal rules: a chord needs a key, a bare key must be a function key,
 * and chords reserved by Windows or by the shell's Win+key set are refused.
 */
using System.Linq;
using Ralsavex.Core.Shortcuts;

namespace Ralsavex.App.HotKey;

public sealed class DefaultHotKeyParser : IHotKeyParser
{
    /// <summary>
    /// Every rejection path returns false with definition still null. Example: " ctrl + alt + r "
    /// yields the tokens Ctrl, Alt and R, giving modifiers 0x3 (Alt 1 | Control 2) and key 0x52.
    /// </summary>
    public bool TryParse(string text, out HotKeyDefinition? definition)
    {
        definition = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // RemoveEmptyEntries drops the empty pieces of "Ctrl++A" or of a trailing "+". So "Ctrl+"
        // yields only Ctrl, and it is later refused for having no key.
        var parts = text.Split('+', StringSplitOptions.RemoveEmptyEntries)
                        .Select(p => p.Trim())
                        .ToArray();
        if (parts.Length == 0)
        {
            return false;
        }

        uint modifiers = 0;
        uint? vk = null;
        foreach (var part in parts)
        {
            // Repeating a modifier is harmless because the flags are ORed. A continue moves on to
            // the next token, while the default branch's break only leaves the switch.
            switch (part.ToLowerInvariant())
            {
                case "ctrl":
                case "control":
                    modifiers |= HotKeyDefinition.MOD_CONTROL;
                    continue;
                case "alt":
                    modifiers |= HotKeyDefinition.MOD_ALT;
                    continue;
                case "shift":
                    modifiers |= HotKeyDefinition.MOD_SHIFT;
                    continue;
                case "win":
                case "windows":
                    modifiers |= HotKeyDefinition.MOD_WIN;
                    continue;
                default:
                    // A second non-modifier token, as in "Ctrl+A+B", rejects the whole text.
                    if (vk.HasValue)
                    {
                        return false;
                    }

                    if (!TryParseKey(part, out var parsed))
                    {
                        return false;
                    }

                    vk = parsed;
                    break;
            }
        }

        // 0x70..0x87 is the F1..F24 range that TryParseKey produces. So "F5" on its own is
        // accepted, while "A" on its own is refused for lacking a modifier.
        if (!vk.HasValue || (modifiers == 0 && vk.Value is not (>= 0x70 and <= 0x87)))
        {
            return false;
        }

        // Fail fast at the boundary: refuse shortcuts Windows itself reserves.
        if (HotkeyRules.IsReservedByWindows(text))
        {
            return false;
        }

        // The Windows shell owns a number of Win+key shortcuts (Win+D, Win+M, Win+arrows,
        // Win+0..9, ...). Refuse them here; a registration on them would never fire.
        if ((modifiers & HotKeyDefinition.MOD_WIN) != 0 && vk.HasValue && IsReservedWindowsShortcut(vk.Value))
        {
            return false;
        }

        definition = new HotKeyDefinition(modifiers, vk.Value);
        return true;
    }

    /// <summary>
    /// True when the Windows shell already owns this Win+key combination:
    ///   D = Show Desktop, E = Explorer, I = Settings, L = Lock, M = Minimize all windows,
    ///   R = Run, X = Power menu, Tab = Task view, Space = input language switch,
    ///   arrow keys = Snap window management, 0-9 = taskbar pinned apps.
    /// </summary>
    private static bool IsReservedWindowsShortcut(uint vk) => vk switch
    {
        // Digits — Win+0..9 maps to taskbar pinned apps.
        >= 0x30 and <= 0x39 => true,
        // Single-letter Win shortcuts (shell-owned).
        0x44 or 0x45 or 0x49 or 0x4C or 0x4D or 0x52 or 0x58 => true, // D E I L M R X
        // Snap arrow keys (Win+Up/Down/Left/Right = window management).
        0x25 or 0x26 or 0x27 or 0x28 => true, // Left Up Right Down
        0x09 => true, // VK_TAB  (Win+Tab = Task view)
        0x20 => true, // VK_SPACE (Win+Space = input language switch)
        _ => false,
    };

    /// <summary>
    /// Single characters are tested first, so "F" on its own becomes the letter key 0x46, not a
    /// function key. Any token that matches no form returns false with vk left at 0.
    /// </summary>
    private static bool TryParseKey(string token, out uint vk)
    {
        vk = 0;
        if (token.Length == 1)
        {
            char c = char.ToUpperInvariant(token[0]);
            if (c is >= 'A' and <= 'Z')
            {
                vk = c; // VK_A..VK_Z == ASCII uppercase
                return true;
            }

            if (c is >= '0' and <= '9')
            {
                vk = c;
                return true;
            }

            return false;
        }

        // The number after F must be 1–24. F12 gives 0x70 + 11 = 0x7B, while "F25" or "Fx" fall
        // through to false.
        if (token.StartsWith("F", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(token.AsSpan(1), out int n) && n is >= 1 and <= 24)
        {
            vk = 0x70u + (uint)(n - 1);
            return true;
        }

        // Only the exact four-character form is accepted. "Num7" gives 0x60 + 7 = 0x67, while
        // "Num10" fails the length test.
        if (token.StartsWith("Num", StringComparison.OrdinalIgnoreCase) &&
            token.Length == 4 && char.IsDigit(token[3]))
        {
            vk = 0x60u + (uint)(token[3] - '0');
            return true;
        }

        return false;
    }
}
