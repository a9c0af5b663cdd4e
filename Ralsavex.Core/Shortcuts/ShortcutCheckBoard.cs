/*
 * Holds the state of one in-app shortcut check and turns it into the texts the settings view
 * shows. The view reports events in order: OnStart when arming is attempted, OnHit for each press,
 * OnEnded when the check stops and Reset when the dialog is laid down. It then asks HitsFor,
 * RowNote and Summary what to paint. The counters, the verdict and the busy flag are the only
 * shared state, and every reader sees them as the last event left them.
 */
namespace Ralsavex.Core.Shortcuts;

/// <summary>
/// What the settings window's in-app shortcut check shows, independent of WPF: a press is
/// counted only while the check is armed. Arming clears the previous counters (the counter
/// belongs to this check); an interrupted check or a meeting starting under it clears the
/// verdict. Kept pure so the wording and the verdict rules decide here and the view applies it.
/// </summary>
public sealed class ShortcutCheckBoard
{
    /// <summary>The plain-Russian statement shown while the check is armed.</summary>
    public const string CheckingText =
        "Идёт проверка. Нажимайте сочетания сколько угодно — запись и пауза не сработают, пока не нажмёте «Закончить проверку».";

    /// <summary>
    /// Summary returns this only when the last check ended by Timeout and no check is running.
    /// </summary>
    public const string TimedOutText =
        "Проверка закончилась сама через 2 минуты — сочетания снова работают.";

    /// <summary>True while the check is armed.</summary>
    public bool Checking { get; private set; }

    /// <summary>How the last check ended, for the summary line; null when there is no verdict.</summary>
    public ShortcutCheckEnd? LastEnd { get; private set; }

    /// <summary>The check could not start, or a meeting recording started under it.</summary>
    public bool Busy { get; private set; }

    /// <summary>
    /// A row gets an entry only at its first counted press, which is how HitsFor tells a silent row
    /// (null) from a counted one.
    /// </summary>
    private readonly Dictionary<ShortcutAction, int> _hits = [];

    /// <returns>The row's counter, or null when the row never got one (nothing to name on it).</returns>
    public int? HitsFor(ShortcutAction action) =>
        _hits.TryGetValue(action, out var n) ? n : null;

    /// <param name="started">False when the engine refused to start the check.</param>
    public void OnStart(bool started)
    {
        _hits.Clear();
        LastEnd = null;
        // Busy and Checking are set as opposites: a refused start gives Busy true and Checking
        // false, and a successful start clears any earlier busy mark.
        Busy = !started;
        Checking = started;
    }

    /// <summary>A configured action reached Ralsavex while armed.</summary>
    public void OnHit(ShortcutAction action)
    {
        if (!Checking)
            return;

        // The first press stores 1 and each later press adds one, so three presses of the same row
        // leave 3.
        _hits[action] = HitsFor(action) is { } n ? n + 1 : 1;
    }

    public void OnEnded(ShortcutCheckEnd reason)
    {
        Checking = false;
        switch (reason)
        {
            // The dialog is gone — its counters and verdict go with it.
            case ShortcutCheckEnd.Interrupted:
                _hits.Clear();
                LastEnd = null;
                break;
            // A meeting recording coming up under the check is busy circumstance: counters and
            // verdict are dropped and the board is marked busy.
            case ShortcutCheckEnd.MeetingStarted:
                _hits.Clear();
                LastEnd = null;
                Busy = true;
                break;
            // UserFinished and Timeout land here: the counters stay so the rows can show them, and
            // the reason becomes the verdict.
            default:
                LastEnd = reason;
                break;
        }
    }

    /// <summary>Lay-down: back to the calm state, no counters on the rows and no verdict.</summary>
    public void Reset()
    {
        _hits.Clear();
        LastEnd = null;
        Busy = false;
        Checking = false;
    }

    /// <summary>
    /// The verdict under this row, and whether its configured action reached Ralsavex.
    /// <paramref name="combo"/> is named only by the silent verdict: the row is configured,
    /// yet Ralsavex heard nothing of it.
    /// </summary>
    public string? RowNote(ShortcutAction action, string combo, out bool arrived)
    {
        var hits = HitsFor(action);
        arrived = hits is not null;

        // Counts show while the check runs or after a kept verdict; after Interrupted or
        // MeetingStarted there is neither, so the row says nothing.
        if (hits is { } n && (Checking || LastEnd is not null))
            return HitsText(n);

        // The not-arrived text needs a finished check, so during a check an uncounted row stays
        // blank instead of being called silent.
        if (!Checking && LastEnd is not null && hits is null)
            return NotArrivedText(combo);

        return null;
    }

    /// <summary>The one line that answers "did it work?": busy circumstance first, then the
    /// running check, then the 2-minute timeout.</summary>
    public string? Summary(bool meetingRecording, string recordCombo)
    {
        if (Busy && meetingRecording)
            return BusyText(recordCombo);

        if (Checking)
            return CheckingText;

        // UserFinished gives null here; its verdict is carried by the row notes alone.
        return LastEnd == ShortcutCheckEnd.Timeout ? TimedOutText : null;
    }

    public static string HitsText(int n) =>
        $"Доходит до Ralsavex — нажато {n} раз{Plural(n)}. Запись и пауза во время проверки не срабатывают.";

    public static string NotArrivedText(string combo) =>
        "Нажатие " + combo + " не пришло. Если вы нажимали — его перехватывает другая программа. Если не нажимали — проверьте ещё раз.";

    public static string BusyText(string recordCombo) =>
        "Идёт запись встречи — проверьте сочетания после неё: сейчас " + recordCombo + " должно её останавливать.";

    /// <summary>Russian noun agreement: 11–14 → "раз", otherwise 2–4 → "раза", the rest → "раз".</summary>
    public static string Plural(int n)
    {
        // For example, 12 has mod100 of 12 and gets no suffix ("раз"); 22 has mod100 of 22 and
        // mod10 of 2 and gets "а" ("раза"); 1 and 25 get no suffix.
        var mod100 = n % 100;
        var mod10 = n % 10;
        if (mod100 is >= 11 and <= 14)
            return "";
        return mod10 is >= 2 and <= 4 ? "а" : "";
    }
}
