/*
 * The outcome of a hotkey rebind: success, or the reason the chord was refused. HotKeyService
 * and the Recording tab name some reasons differently; the aliases let both names stand for one
 * value.
 */
namespace Ralsavex.App.HotKey;

/// <summary>Why a rebind was refused.</summary>
public enum HotkeyRebindFailure
{
    /// <summary>RegisterHotKey failed for another reason, or there is no host to register on.</summary>
    Unknown,

    /// <summary>The text is not a chord the parser accepts.</summary>
    UnparseableOrReserved,

    /// <summary>The key itself cannot be registered.</summary>
    UnsupportedKey,

    /// <summary>Windows reserves this chord for itself.</summary>
    ReservedByWindows,

    /// <summary>The chord is the dictation key.</summary>
    DictationConflict,

    /// <summary>Another registration owns the chord (error 1409).</summary>
    AlreadyRegistered,

    /// <summary>The chord belongs to the other Ralsavex hotkey.</summary>
    UsedByOtherAction,

    Invalid = UnparseableOrReserved,
    Reserved = ReservedByWindows,
    Displaced = AlreadyRegistered,
}

/// <summary>Result of <see cref="IHotKeyRebinder.RebindAsync"/> / <see cref="IHotKeyRebinder.RebindPauseAsync"/>.</summary>
public sealed record HotkeyRebindResult(bool Success, HotkeyRebindFailure? Reason)
{
    public static HotkeyRebindResult Ok() => new(true, null);

    public static HotkeyRebindResult Fail(HotkeyRebindFailure reason) => new(false, reason);
}
