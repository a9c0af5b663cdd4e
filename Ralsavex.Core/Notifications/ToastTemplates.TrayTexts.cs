namespace Ralsavex.Core.Notifications;

public static partial class ToastTemplates
{
    /// <summary>
    /// The tray menu item offering to record a call that is going on, with the
    /// app's name when it is known.
    /// </summary>
    public static string CallTrayItem(string appName)
    {
        // The wording of a call toast ("Идёт звонок — записать?") reads as a
        // question, so the menu's answer is imperative.
        if (!string.IsNullOrWhiteSpace(appName))
            return "● Идёт звонок (" + appName.Trim() + ") — записать";
        // Without a name, the parentheses are dropped entirely rather than left empty.
        return "● Идёт звонок — записать";
    }

    /// <summary>
    /// The question asked before a quit that would cut a recording off.
    /// </summary>
    public static string ExitWhileRecordingQuestion(TimeSpan recorded) =>
        "Идёт запись (" + RecordedLength(recorded) + "). Остановить и выйти?";

    /// <summary>
    /// How much of the cut-off recording the question has to weigh — a
    /// five-second test and an hour-and-a-half meeting must not read the same.
    /// </summary>
    internal static string RecordedLength(TimeSpan recorded)
    {
        // Anything under a minute, zero included, reads "меньше минуты" instead of "0 мин".
        if (recorded < TimeSpan.FromMinutes(1)) return "меньше минуты";
        // Minutes are truncated, not rounded, so 59 min 59 s stays "59 мин".
        var minutes = (int)recorded.TotalMinutes;
        if (minutes < 60) return minutes + " мин";
        var hours = minutes / 60;
        var rest = minutes % 60;
        // Whole hours drop the minutes: 120 min gives "2 ч", and 95 min gives "1 ч 35 мин".
        return rest == 0 ? hours + " ч" : hours + " ч " + rest + " мин";
    }

    // Actioned backlog parking.
    /// <summary>
    /// The tray command title for the repeat-send action, carrying the parked
    /// count.
    /// </summary>
    public static string RetrySendTrayItem(int count) => "Повторить отправку (" + count + ")";

    /// <summary>
    /// Returning the recordings to the upload queue failed. Without this the
    /// press would visibly do nothing.
    /// </summary>
    public static ToastMessage RetrySendFailed() =>
        new(
            title: "Ralsavex",
            body: "Не удалось вернуть записи в очередь отправки. Попробуйте ещё раз через минуту.",
            topic: "retry-send")
        { Topic = "retry-send", Cause = "retry-send:failed", Urgency = NotificationUrgency.Immediate };
}
