/*
 * Turns the recorder's current state into one immutable description of what the tray icon and its
 * menu should show. Format is a pure function: it checks its inputs in a fixed priority order and
 * returns the first matching state. The order is starting or stopping, then recording, then
 * unpaired, error, nothing to recognise, server-side pairing, pending tasks, server unreachable,
 * and finally idle. Because the first match wins, moving a branch changes which state the user
 * sees when several conditions hold at once. Truncate and GestureText are small text helpers: the
 * first shortens error text for the menu, the second blanks hotkey hints.
 */
using Ralsavex.Core.Onboarding;
using Ralsavex.Core.Pipeline;

namespace Ralsavex.App.Tray;

/// <summary>
/// Everything the tray view needs in one value. Format sets every field except
/// MicrophoneDeniedVisible, StagedUpdateItemHeader and OtherBuildItemHeader, which keep their
/// defaults in every state it returns.
/// </summary>
public sealed record TrayIconState(
    string IconKey,
    string ToolTip,
    string StatusItemHeader,
    string ActionItemHeader,
    bool ActionEnabled,
    string? ActionTooltip,
    bool PauseVisible = false,
    string PauseItemHeader = "Пауза",
    bool RollbackVisible = false,
    string RollbackItemHeader = "",
    string ActionGestureText = "",
    string PauseGestureText = "",
    bool PairingItemVisible = false,
    string? LastFailureItemHeader = null,
    bool ShowErrorBadge = false,
    bool NotificationsDisabledVisible = false,
    bool NotificationsDisabledByPolicy = false,
    bool UpdateVisible = false,
    string UpdateItemHeader = "",
    string? CallItemHeader = null,
    bool ShowCallBadge = false,
    string? RetrySendItemHeader = null,
    bool MicrophoneDeniedVisible = false,
    TrayRecordingAction RecordingAction = TrayRecordingAction.Start,
    string? StagedUpdateItemHeader = null,
    string? OtherBuildItemHeader = null
);

/// <summary>
/// Stateless and static, so calls never share data and can run in any order or from any thread.
/// </summary>
public static class TrayIconStatusFormatter
{
    /// <summary>
    /// Every branch returns at once, so only the first matching condition shapes the result. For
    /// example, Recording with serverUnreachable true still shows the recording state, because the
    /// unreachable check comes almost last. Every parameter after recordingDuration is optional, so
    /// callers can omit flags that do not apply.
    /// </summary>
    public static TrayIconState Format(
        bool isPaired,
        CoordinatorState coordinatorState,
        int pendingTasks,
        TimeSpan recordingDuration,
        bool isPaused = false,
        PairingMethod pairingMethod = default,
        bool serverUnreachable = false,
        bool serverRequiresPairing = false,
        bool nothingToRecognise = false,
        bool canRetryStop = false,
        string idleHeader = "Ralsavex")
    {
        // Starting/stopping always win, even over not-paired half-states.
        if (coordinatorState.Mode is CoordinatorMode.Starting or CoordinatorMode.Stopping)
        {
            // Starting and Stopping share one branch and differ only in these few fields.
            var isStarting = coordinatorState.Mode == CoordinatorMode.Starting;
            // The status line and the tooltip both reuse this label.
            var label = isStarting ? "Запись запускается…" : "Запись останавливается…";
            // While starting, the action cancels the launch, so it stays enabled and maps to Stop.
            // While stopping, it only reports that audio is being saved, so it is disabled and
            // maps to None.
            return new TrayIconState(
                IconKey: "processing",
                ToolTip: "Ralsavex — " + label,
                StatusItemHeader: label,
                ActionItemHeader: isStarting ? "Отменить запуск" : "Сохраняем звук…",
                ActionEnabled: isStarting,
                ActionTooltip: null,
                PauseVisible: false,
                PauseItemHeader: "Пауза",
                RollbackVisible: false,
                RollbackItemHeader: "",
                ActionGestureText: "",
                PauseGestureText: "",
                PairingItemVisible: false,
                LastFailureItemHeader: null,
                ShowErrorBadge: false,
                NotificationsDisabledVisible: false,
                NotificationsDisabledByPolicy: false,
                UpdateVisible: false,
                UpdateItemHeader: "",
                CallItemHeader: null,
                ShowCallBadge: false,
                RetrySendItemHeader: null,
                RecordingAction: isStarting ? TrayRecordingAction.Stop : TrayRecordingAction.None);
        }

        // Recording wins next: even mid-not-paired, the coordinator says we
        // are recording → show the active state so the user can stop.
        if (coordinatorState.Mode == CoordinatorMode.Recording)
        {
            // The cast truncates toward zero. 59 seconds gives 0, so the minutes part is left out;
            // 2 minutes 30 seconds gives 2.
            var minutes = (int)recordingDuration.TotalMinutes;
            // The suffix goes on both tooltip forms. Paused at 3 minutes reads "Ralsavex — идёт
            // запись · 3 мин · пауза".
            var pausedSuffix = isPaused ? " · пауза" : "";
            var tooltip = minutes > 0
                ? $"Ralsavex — идёт запись · {minutes} мин{pausedSuffix}"
                : "Ralsavex — идёт запись" + pausedSuffix;
            // Recording is the only state that shows the pause item. Its header flips between
            // pausing and resuming, and the icon switches to "paused".
            return new TrayIconState(
                IconKey: isPaused ? "paused" : "recording",
                ToolTip: tooltip,
                StatusItemHeader: isPaused ? "Запись на паузе" : "Идёт запись",
                ActionItemHeader: "Остановить запись",
                ActionEnabled: true,
                ActionTooltip: null,
                PauseVisible: true,
                PauseItemHeader: isPaused ? "Продолжить запись" : "Пауза",
                RollbackVisible: false,
                RollbackItemHeader: "",
                ActionGestureText: "",
                PauseGestureText: "",
                PairingItemVisible: false,
                LastFailureItemHeader: null,
                ShowErrorBadge: false,
                NotificationsDisabledVisible: false,
                NotificationsDisabledByPolicy: false,
                UpdateVisible: false,
                UpdateItemHeader: "",
                CallItemHeader: null,
                ShowCallBadge: false,
                RetrySendItemHeader: null,
                RecordingAction: TrayRecordingAction.Stop);
        }

        // Not-paired gate: the tray must show a warning state AND disable
        // Start recording until the user adopts the device.
        var pairingByServer = !isPaired || serverRequiresPairing;
        // The unpaired state is skipped when a stop can be retried, so an unfinished stop is never
        // hidden behind the pairing warning. In that case pairingByServer is still true, so the
        // pairing item appears in the error and nothing-to-recognise states below.
        if (!isPaired && !canRetryStop)
        {
            // This is the only state that disables Start. The explanation for the user comes from
            // PairingTexts, chosen by pairingMethod.
            return new TrayIconState(
                IconKey: "action",
                ToolTip: "Ralsavex — требуется привязка",
                StatusItemHeader: idleHeader,
                ActionItemHeader: "Начать запись",
                ActionEnabled: false,
                ActionTooltip: PairingTexts.TrayNotPairedTooltip(pairingMethod),
                PauseVisible: false,
                PauseItemHeader: "Пауза",
                RollbackVisible: false,
                RollbackItemHeader: "",
                ActionGestureText: "",
                PauseGestureText: "",
                PairingItemVisible: true,
                LastFailureItemHeader: null,
                ShowErrorBadge: false,
                NotificationsDisabledVisible: false,
                NotificationsDisabledByPolicy: false,
                UpdateVisible: false,
                UpdateItemHeader: "",
                CallItemHeader: null,
                ShowCallBadge: false,
                RetrySendItemHeader: null,
                RecordingAction: TrayRecordingAction.Start);
        }

        // Reached only when the device is paired or a stop can be retried, because the unpaired
        // branch returned earlier.
        if (coordinatorState.Mode == CoordinatorMode.Error)
        {
            // A null, empty or whitespace-only message falls back to a fixed phrase. Anything
            // longer than 120 characters is cut, so the menu line stays bounded.
            var msg = string.IsNullOrWhiteSpace(coordinatorState.ErrorMessage)
                ? "неизвестная ошибка"
                : Truncate(coordinatorState.ErrorMessage!, 120);
            // The tooltip and the status line use the shortened message, but ActionTooltip gets
            // the full, uncut ErrorMessage. The action is chosen in order. A retryable stop comes
            // first and maps to Stop. Otherwise a present StopReason opens the recordings folder.
            // Otherwise the action offers a new recording.
            return new TrayIconState(
                IconKey: "action",
                ToolTip: "Ralsavex — ошибка · " + msg,
                StatusItemHeader: "Ralsavex — ошибка: " + msg,
                // After a finalisation error surface an explicit retry/open
                // affordance instead of a plain "Start" item.
                ActionItemHeader: canRetryStop
                    ? "Повторить остановку"
                    : coordinatorState.StopReason.HasValue
                    ? "Открыть папку записей"
                    : "Повторить запись",
                ActionEnabled: true,
                ActionTooltip: coordinatorState.ErrorMessage,
                PauseVisible: false,
                PauseItemHeader: "Пауза",
                RollbackVisible: false,
                RollbackItemHeader: "",
                ActionGestureText: "",
                PauseGestureText: "",
                PairingItemVisible: pairingByServer,
                LastFailureItemHeader: null,
                ShowErrorBadge: false,
                NotificationsDisabledVisible: false,
                NotificationsDisabledByPolicy: false,
                UpdateVisible: false,
                UpdateItemHeader: "",
                CallItemHeader: null,
                ShowCallBadge: false,
                RetrySendItemHeader: null,
                RecordingAction: canRetryStop
                    ? TrayRecordingAction.Stop
                    : coordinatorState.StopReason.HasValue
                        ? TrayRecordingAction.OpenRecordings
                        : TrayRecordingAction.Start);
        }

        // Ranks below Error, so an error message always takes priority. Recording stays enabled
        // even though nothing can be recognised.
        if (nothingToRecognise)
        {
            // Pairing stays reachable here when either the device or the server needs it.
            return new TrayIconState(
                IconKey: "action",
                ToolTip: "Ralsavex — нечем распознавать",
                StatusItemHeader: "Нечем распознавать: обратитесь к администратору",
                ActionItemHeader: "Начать запись",
                ActionEnabled: true,
                ActionTooltip: null,
                PauseVisible: false,
                PauseItemHeader: "Пауза",
                RollbackVisible: false,
                RollbackItemHeader: "",
                ActionGestureText: "",
                PauseGestureText: "",
                PairingItemVisible: pairingByServer,
                LastFailureItemHeader: null,
                ShowErrorBadge: false,
                NotificationsDisabledVisible: false,
                NotificationsDisabledByPolicy: false,
                UpdateVisible: false,
                UpdateItemHeader: "",
                CallItemHeader: null,
                ShowCallBadge: false,
                RetrySendItemHeader: null,
                RecordingAction: TrayRecordingAction.Start);
        }

        // Usually reached only with isPaired true, since unpaired devices returned earlier unless
        // canRetryStop was set.
        if (serverRequiresPairing)
        {
            // Unlike the unpaired state, Start stays enabled here. The only difference from idle
            // is the tooltip and the visible pairing item.
            return new TrayIconState(
                IconKey: "action",
                ToolTip: "Ralsavex — требуется привязка",
                StatusItemHeader: idleHeader,
                ActionItemHeader: "Начать запись",
                ActionEnabled: true,
                ActionTooltip: null,
                PauseVisible: false,
                PauseItemHeader: "Пауза",
                RollbackVisible: false,
                RollbackItemHeader: "",
                ActionGestureText: "",
                PauseGestureText: "",
                PairingItemVisible: true,
                LastFailureItemHeader: null,
                ShowErrorBadge: false,
                NotificationsDisabledVisible: false,
                NotificationsDisabledByPolicy: false,
                UpdateVisible: false,
                UpdateItemHeader: "",
                CallItemHeader: null,
                ShowCallBadge: false,
                RetrySendItemHeader: null,
                RecordingAction: TrayRecordingAction.Start);
        }

        // Only a positive count counts as work; zero or negative counts fall through to the
        // unreachable check or to idle.
        if (pendingTasks > 0)
        {
            // Processing does not block new recordings: the action stays an enabled Start.
            return new TrayIconState(
                IconKey: "processing",
                ToolTip: "Ralsavex — обработка",
                StatusItemHeader: "Идёт обработка",
                ActionItemHeader: "Начать запись",
                ActionEnabled: true,
                ActionTooltip: null,
                PauseVisible: false,
                PauseItemHeader: "Пауза",
                RollbackVisible: false,
                RollbackItemHeader: "",
                ActionGestureText: "",
                PauseGestureText: "",
                PairingItemVisible: false,
                LastFailureItemHeader: null,
                ShowErrorBadge: false,
                NotificationsDisabledVisible: false,
                NotificationsDisabledByPolicy: false,
                UpdateVisible: false,
                UpdateItemHeader: "",
                CallItemHeader: null,
                ShowCallBadge: false,
                RetrySendItemHeader: null,
                RecordingAction: TrayRecordingAction.Start);
        }

        // Ranks below pending tasks, so when both hold the user sees "processing" rather than
        // "offline".
        if (serverUnreachable)
        {
            // Recording stays enabled. The status line tells the user that recordings will be sent
            // once the server answers.
            return new TrayIconState(
                IconKey: "offline",
                ToolTip: "Ralsavex — сервер недоступен",
                StatusItemHeader: "Сервер недоступен — записи отправятся, когда он ответит",
                ActionItemHeader: "Начать запись",
                ActionEnabled: true,
                ActionTooltip: null,
                PauseVisible: false,
                PauseItemHeader: "Пауза",
                RollbackVisible: false,
                RollbackItemHeader: "",
                ActionGestureText: "",
                PauseGestureText: "",
                PairingItemVisible: false,
                LastFailureItemHeader: null,
                ShowErrorBadge: false,
                NotificationsDisabledVisible: false,
                NotificationsDisabledByPolicy: false,
                UpdateVisible: false,
                UpdateItemHeader: "",
                CallItemHeader: null,
                ShowCallBadge: false,
                RetrySendItemHeader: null,
                RecordingAction: TrayRecordingAction.Start);
        }

        // Reached only when no earlier condition held. The status line uses idleHeader, which the
        // caller can override.
        return new TrayIconState(
            IconKey: "idle",
            ToolTip: "Ralsavex — готов",
            StatusItemHeader: idleHeader,
            ActionItemHeader: "Начать запись",
            ActionEnabled: true,
            ActionTooltip: null,
            PauseVisible: false,
            PauseItemHeader: "Пауза",
            RollbackVisible: false,
            RollbackItemHeader: "",
            ActionGestureText: "",
            PauseGestureText: "",
            PairingItemVisible: false,
            LastFailureItemHeader: null,
            ShowErrorBadge: false,
            NotificationsDisabledVisible: false,
            NotificationsDisabledByPolicy: false,
            UpdateVisible: false,
            UpdateItemHeader: "",
            CallItemHeader: null,
            ShowCallBadge: false,
            RetrySendItemHeader: null,
            RecordingAction: TrayRecordingAction.Start);
    }

    /// <summary>
    /// The result is at most max characters including the ellipsis. With max 120, a 150-character
    /// message becomes its first 119 characters plus "…". Text of exactly 120 characters is
    /// returned unchanged.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..(max - 1)] + "…";

    // When the hotkey is taken (or empty), the menu shows no gesture text.
    public static string GestureText(string hotkey, bool taken)
        => taken || string.IsNullOrWhiteSpace(hotkey)
            ? ""
            : hotkey;
}
