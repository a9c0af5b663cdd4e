/*
 * The tray icon as the coordinator, the dictation-history binder and the balloon toast platform
 * see it: state goes in through Apply and the two submenu calls, menu clicks come out as events,
 * and balloons are shown or hidden. No WPF type appears here, so everything above the view can be
 * exercised with a fake.
 */
using Ralsavex.Core.Polling;

namespace Ralsavex.App.Tray;

/// <summary>The notification-area icon, its menu and its balloon.</summary>
public interface ITrayIconView : IDisposable
{
    /// <summary>Paints the icon, tooltip and menu from one state snapshot (any thread).</summary>
    void Apply(TrayIconState state);

    /// <summary>Rebuilds the "История диктовок" submenu, newest first as given.</summary>
    void ApplyDictationHistory(IReadOnlyList<string> history);

    /// <summary>Rebuilds the "Мои расшифровки" submenu.</summary>
    void ApplyMyTranscripts(IReadOnlyList<MyTranscriptFile> files);

    /// <summary>
    /// Shows a balloon; <paramref name="clicked"/> runs when the user clicks it and the session
    /// allows showing details.
    /// </summary>
    void ShowBalloon(string title, string body, bool silent, bool realtime, Action clicked);

    /// <summary>Clears the balloon on screen, if any.</summary>
    void HideBalloon();

    event EventHandler? ActionInvoked;
    event EventHandler? PauseInvoked;
    event EventHandler? RollbackInvoked;
    event EventHandler? PairingInvoked;
    event EventHandler? UpdateInvoked;
    event EventHandler? SettingsInvoked;
    event EventHandler? ExitInvoked;
    event EventHandler? OpenMainInvoked;
    event EventHandler? LastFailureInvoked;
    event EventHandler? NotificationSettingsInvoked;
    event EventHandler? CallRecordInvoked;
    event EventHandler? RetrySendInvoked;
    event EventHandler? MicrophoneSettingsInvoked;
    event EventHandler? MyTranscriptsFolderInvoked;

    /// <summary>Carries the full text of the clicked dictation entry.</summary>
    event EventHandler<string>? DictationHistoryItemInvoked;

    /// <summary>Carries the file path of the clicked transcript.</summary>
    event EventHandler<string>? MyTranscriptInvoked;
}
