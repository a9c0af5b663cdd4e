/*
 * Declares the two RegisterHotKey hosts HotKeyService drives: one for the recording chord and a
 * dedicated one for the pause chord, so each chord keeps its own registration. Presses and the
 * loss of a registration arrive as events; a refused registration leaves its Win32 error behind.
 */
namespace Ralsavex.App.HotKey;

/// <summary>
/// Owns one global hotkey registration (<c>RegisterHotKey</c>) and reports its
/// <c>WM_HOTKEY</c> presses. Registering a new chord replaces the old one only when the new
/// one is accepted.
/// </summary>
public interface IGlobalHotKeyHost : IDisposable
{
    /// <summary>The registered chord was pressed.</summary>
    event EventHandler? HotKeyPressed;

    /// <summary>The registration went away without being asked to (its window was destroyed).</summary>
    event EventHandler? HotKeyLost;

    /// <summary>
    /// Registers <paramref name="definition"/>. On success the previous chord of this host is
    /// released; on failure it stays and <see cref="LastWin32Error"/> says why (1409: another
    /// registration owns the chord).
    /// </summary>
    bool TryRegister(HotKeyDefinition definition);

    /// <summary>The Win32 error of the last refused <see cref="TryRegister"/>.</summary>
    int LastWin32Error { get; }
}

/// <summary>The dedicated host of the pause-recording chord.</summary>
public interface IPauseHotKeyHost : IGlobalHotKeyHost
{
}
