/*
 * Declares the parser that turns shortcut text such as "Ctrl+Alt+R" into the modifier flags and
 * virtual-key code RegisterHotKey takes.
 */
namespace Ralsavex.App.HotKey;

/// <summary>Parses a shortcut text into a <see cref="HotKeyDefinition"/>.</summary>
public interface IHotKeyParser
{
    /// <summary>
    /// False, with <paramref name="definition"/> null, when the text is not a usable chord
    /// (unparseable, or reserved by Windows).
    /// </summary>
    bool TryParse(string text, out HotKeyDefinition? definition);
}
