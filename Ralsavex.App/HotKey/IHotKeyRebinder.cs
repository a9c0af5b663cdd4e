/*
 * The face of HotKeyService that pages take: the current chords, whether another program holds
 * them, the rebind calls and the change events. StartAsync/StopAsync stay with the host.
 */
namespace Ralsavex.App.HotKey;

/// <summary>Reads and moves the recording and pause hotkeys at run time.</summary>
public interface IHotKeyRebinder
{
    /// <summary>The recording chord as saved in settings.</summary>
    string RecordHotkey { get; }

    /// <summary>The registered pause chord.</summary>
    string PauseHotkey { get; }

    /// <summary>True while another registration owns the recording chord (error 1409).</summary>
    bool IsTaken { get; }

    /// <summary>True while another registration owns the pause chord (error 1409).</summary>
    bool IsPauseTaken { get; }

    /// <summary>Raised after a successful recording rebind; the payload is the new chord.</summary>
    event EventHandler<string>? HotkeyChanged;

    /// <summary>Raised after a successful pause rebind; the payload is the new chord.</summary>
    event EventHandler<string>? PauseHotkeyChanged;

    /// <summary>Raised when <see cref="IsTaken"/> or <see cref="IsPauseTaken"/> changes.</summary>
    event EventHandler? RegistrationChanged;

    /// <summary>Moves the recording hotkey to <paramref name="hotkeyText"/>.</summary>
    Task<HotkeyRebindResult> RebindAsync(string hotkeyText);

    /// <summary>Moves the pause hotkey to <paramref name="hotkeyText"/>.</summary>
    Task<HotkeyRebindResult> RebindPauseAsync(string hotkeyText);
}
