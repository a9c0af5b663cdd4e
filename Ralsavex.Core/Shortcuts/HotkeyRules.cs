/*
 * Validates and normalizes global hotkey text such as "Ctrl+Alt+R", and runs a check mode that can
 * claim hotkey presses for a limited time. HotkeyRules parses text into a set of modifiers and one
 * final key through TryParts. Normalize, Refusal, IsReservedByWindows and DictationConflict all
 * build on that parse and return either a canonical string or a user-facing message, where null
 * means accepted. ShortcutCheck is a separate state machine guarded by a lock. TryStart opens a
 * check; End, a timer, a meeting recording or entering capture closes it; TryIntercept decides for
 * each press whether it is claimed and which event is raised, always outside the lock.
 */
using Ralsavex.Core.Dictation;

namespace Ralsavex.Core.Shortcuts;

/// <summary>
/// Prüfung und Normalisierung der globalen Tastenkombinationen.
/// </summary>
public static class HotkeyRules
{
    public const string DefaultRecord = "Ctrl+Alt+R";
    public const string DefaultPause = "Ctrl+Alt+P";

    /// <summary>
    /// Any action other than Pause gets the record default.
    /// </summary>
    public static string DefaultFor(ShortcutAction action) =>
        action == ShortcutAction.Pause ? DefaultPause : DefaultRecord;

    public static string TitleFor(ShortcutAction action) =>
        action == ShortcutAction.Pause ? "Пауза" : "Запись";

    /// <summary>
    /// Sets the order of modifiers in Normalize's output, however the user typed them.
    /// </summary>
    static readonly string[] ModifierOrder = { "Ctrl", "Alt", "Shift", "Win" };

    public static string? Normalize(string? text)
    {
        if (!TryParts(text, out var mods, out var key))
            return null;
        // Keeps only the parsed modifiers, in ModifierOrder, and appends the upper-cased key:
        // "shift + alt+ r" gives "Alt+Shift+R", "control+Num5" gives "Ctrl+NUM5", and a repeated
        // modifier appears once because the set removes duplicates.
        return string.Join("+", ModifierOrder.Where(mods.Contains).Append(key.ToUpperInvariant()));
    }

    /// Sind beide Tastensätze dieselbe Kombination (auch wenn Reihenfolge
    /// oder Groß-/Kleinschreibung anders ist).
    public static bool Same(string? a, string? b)
    {
        var normA = Normalize(a);
        // An unparsable first argument never matches, so two null or empty inputs do not count as
        // the same.
        return normA is not null && normA == Normalize(b);
    }

    /// Richtlinie für die endgültige Akzeptanz; null = akzeptieren.
    public static string? Refusal(string combo, string? otherActionCombo)
    {
        // The checks run in this order and the first one that fails decides the message: parse,
        // supported key, Windows reservation, modifier count, clash with the other action.
        if (!TryParts(combo, out var mods, out var key))
            return UnsupportedKeyText;
        if (!IsSupportedKey(key))
            return UnsupportedKeyText;
        // F12 is reserved with any modifiers, so it is refused here even though IsSupportedKey
        // accepts it as a function key.
        if (IsReservedByWindows(combo))
            return ReservedText(combo);
        // F-Tasten auch ohne Modifizierer, alle anderen nur mit mindestens zwei
        // Modifizierern, davon einer Ctrl, Alt oder Win.
        if (!IsFunctionKey(key))
        {
            var hasAppModifier = mods.Contains("Ctrl") || mods.Contains("Alt") || mods.Contains("Win");
            // Examples: "Ctrl+R" fails with one modifier, "Shift+R" fails for both reasons, and
            // "Shift+Alt+R" passes. "Shift+Shift+R" fails because the set holds Shift only once.
            if (mods.Count < 2 || !hasAppModifier)
                return NeedTwoModifiersText;
        }
        // Compares normalized forms, so "Alt+Ctrl+R" clashes with "Ctrl+Alt+R"; a null other combo
        // never clashes.
        if (Same(combo, otherActionCombo))
            return combo + " уже назначено другому действию Ralsavex.";
        return null;
    }

    public static string ReservedText(string combo)
    {
        // The parse result is ignored: on a failed parse the key stays empty and the general
        // reserved text is returned.
        TryParts(combo, out _, out var key);
        return key.Equals("F12", StringComparison.OrdinalIgnoreCase) ? F12ReservedText : ReservedByWindowsText;
    }

    /// <summary>
    /// Accepts F1–F24, a single letter or digit in either case, or "Num" (in any case) followed by
    /// one digit, such as "Num7".
    /// </summary>
    public static bool IsSupportedKey(string key) =>
        IsFunctionKey(key)
        || key.Length == 1 && char.ToUpperInvariant(key[0]) is >= 'A' and <= 'Z' or >= '0' and <= '9'
        || key.Length == 4 && key.StartsWith("Num", StringComparison.OrdinalIgnoreCase)
            && key[3] is >= '0' and <= '9';

    public static bool IsReservedByWindows(string combo)
    {
        if (!TryParts(combo, out var mods, out var key))
            return false;
        key = key.ToUpperInvariant();
        // F12 counts as reserved with or without modifiers. The listed letters and all digits
        // count only together with Win, so "Win+L" and "Win+3" are reserved but "Ctrl+Alt+L" is
        // not.
        return key == "F12"
            || mods.Contains("Win") && (key is "L" or "D" or "R" or "E" or "I" or "X" or "M"
                || key.Length == 1 && key[0] is >= '0' and <= '9');
    }

    /// <summary>
    /// Needs 'F' followed by one or two digits in the range 1–24; "F0" and "F25" fail, and so does
    /// "FX" because the number parse fails.
    /// </summary>
    static bool IsFunctionKey(string key) =>
        key.Length is 2 or 3 && key[0] is 'F' or 'f'
        && int.TryParse(key.AsSpan(1), out var n) && n is >= 1 and <= 24;

    public const string NeedTwoModifiersText =
        "Нужно минимум два модификатора (например, Ctrl+Alt) — иначе сочетание отберёт у программ их собственные (Ctrl+S, Alt+F…).";
    public const string TakenByOtherAppText =
        "Сочетание занято другой программой — Ralsavex его не получит. Выберите другое.";
    public const string CaptureTimeoutText =
        "Время вышло — нажмите «Изменить» ещё раз.";
    public const string UnsupportedKeyText =
        "Эту клавишу назначить нельзя — используйте буквы A–Z, цифры или F1–F24 (кроме F12).";
    public const string ReservedByWindowsText =
        "Это сочетание зарезервировано Windows. Выберите другое.";
    public const string F12ReservedText =
        "F12 занята Windows — выберите другое сочетание.";

    public static string? DictationConflict(string combo, bool enabled, DictationKey key)
    {
        // No conflict is reported when dictation is off, when the dictation key is not a function
        // key, or when combo does not parse.
        if (!enabled || !key.IsFunctionKey || !TryParts(combo, out _, out var keyText))
            return null;
        // Only the final key is compared and the modifiers are ignored: if key.Title is "F9", both
        // "F9" and "Ctrl+F9" are refused.
        return string.Equals(keyText, key.Title, StringComparison.OrdinalIgnoreCase) ?
            $"{key.Title} уже используется для диктовки. Выберите другое сочетание или клавишу диктовки."
            : null;
    }

    /// <summary>
    /// The out values are assigned on every path, an empty set and an empty key on failure, so
    /// callers may ignore the return value.
    /// </summary>
    static bool TryParts(string? text, out HashSet<string> mods, out string key)
    {
        mods = new();
        key = "";
        if (string.IsNullOrWhiteSpace(text))
            return false;
        string? found = null;
        // Empty segments are dropped, so "Ctrl++R" parses like "Ctrl+R" and a trailing "+" is
        // ignored. Modifier names match case-insensitively.
        foreach (var raw in text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (raw.ToLowerInvariant())
            {
                case "ctrl" or "control": mods.Add("Ctrl"); break;
                case "alt": mods.Add("Alt"); break;
                case "shift": mods.Add("Shift"); break;
                case "win" or "windows": mods.Add("Win"); break;
                default:
                    if (found is not null)
                        return false; // mehrere Endtasten
                    // The final key is kept as typed; callers upper-case it where they need to.
                    found = raw;
                    break;
            }
        }
        if (found is null)
            return false; // reine Modifizierer-Kombi
        key = found;
        return true;
    }
}

/// <summary>
/// Holds the check session, the capture window and the meeting-recording flag; every field is read
/// and written under _lock.
/// </summary>
public sealed class ShortcutCheck : IDisposable
{
    readonly object _lock = new();
    readonly TimeSpan _limit;
    readonly TimeSpan _captureLimit;
    readonly Func<long> _nowMs;
    bool _checking;
    /// <summary>
    /// Incremented by every start, End and Dispose. A timer callback carries the value from its own
    /// start and acts only while it still matches, so an old timer that fires after a restart does
    /// nothing.
    /// </summary>
    int _generation;
    Timer? _timer;
    /// <summary>
    /// The capture start time in _nowMs milliseconds. Capture expires by elapsed time in
    /// CapturingLocked, not by a timer.
    /// </summary>
    long _captureStartedMs = -1; // -1 = keine Aufnahme
    bool _meetingRecording;

    public static readonly TimeSpan CheckLimit = TimeSpan.FromMinutes(2);

    public static readonly TimeSpan CaptureLimit = TimeSpan.FromSeconds(35);

    public ShortcutCheck()
        : this(CheckLimit)
    {
    }

    public ShortcutCheck(TimeSpan limit, TimeSpan? captureLimit = null, Func<long>? nowMs = null)
    {
        _limit = limit;
        _captureLimit = captureLimit ?? CaptureLimit;
        // The clock can be injected so timeouts can be tested without waiting; the default is
        // Environment.TickCount64 in milliseconds.
        _nowMs = nowMs ?? (() => Environment.TickCount64);
    }

    public event EventHandler<ShortcutAction>? Hit;

    public event EventHandler<ShortcutCheckEnd>? Ended;

    public event EventHandler<ShortcutAction>? PressedWhileCapturing;

    public void SetCapturing(bool capturing)
    {
        // Entering capture first ends any running check with Interrupted, then records the start
        // time; leaving capture only clears it.
        if (capturing)
            End(ShortcutCheckEnd.Interrupted);
        lock (_lock)
            _captureStartedMs = capturing ? _nowMs() : -1;
    }

    public bool IsChecking
    {
        get { lock (_lock) return _checking; }
    }

    public bool MeetingRecording
    {
        get { lock (_lock) return _meetingRecording; }
    }

    public bool TryStart()
    {
        // A running check is ended with Interrupted, raising Ended, before the new one starts.
        // This happens even when the meeting recording then refuses the start.
        End(ShortcutCheckEnd.Interrupted);
        lock (_lock)
        {
            if (_meetingRecording)
                return false;
            _checking = true;
            var generation = ++_generation;
            // One-shot timer: it fires once after _limit and does not repeat.
            _timer = new Timer(_ => OnTimeout(generation), null, _limit, Timeout.InfiniteTimeSpan);
        }
        return true;
    }

    public void End(ShortcutCheckEnd reason)
    {
        Timer? timer;
        lock (_lock)
        {
            // Because of this early return, ending a check twice raises Ended only once.
            if (!_checking)
                return;
            _checking = false;
            _generation++;
            timer = _timer;
            _timer = null;
        }
        // The timer is disposed and Ended is raised after the lock is released, so handlers run
        // without holding _lock.
        timer?.Dispose();
        Ended?.Invoke(this, reason);
    }

    void OnTimeout(int generation)
    {
        lock (_lock)
        {
            // A callback from an earlier check, or one that fires after End, returns here without
            // effect.
            if (!_checking || _generation != generation)
                return;
        }
        End(ShortcutCheckEnd.Timeout);
    }

    public void SetMeetingRecording(bool recording)
    {
        lock (_lock)
        {
            // Calls that repeat the current value raise nothing.
            if (_meetingRecording == recording) return;
            _meetingRecording = recording;
        }
        // Starting a recording ends a running check with MeetingStarted; stopping one restarts
        // nothing. MeetingRecordingChanged follows each real change.
        if (recording)
            End(ShortcutCheckEnd.MeetingStarted);
        MeetingRecordingChanged?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? MeetingRecordingChanged;

    public bool TryIntercept(ShortcutAction action)
    {
        bool capturing, checking, meeting;
        lock (_lock)
        {
            // The three values are read under one lock; the decisions below use this snapshot, and
            // events are raised after the lock is released.
            capturing = CapturingLocked();
            checking = _checking;
            meeting = _meetingRecording;
        }
        // Capture takes priority: the press is claimed and reported whether or not a check is
        // running.
        if (capturing)
        {
            PressedWhileCapturing?.Invoke(this, action);
            return true;
        }
        if (!checking)
            return false;
        // A check that overlaps a meeting recording is ended, and the press is passed on
        // unclaimed.
        if (meeting)
        {
            End(ShortcutCheckEnd.MeetingStarted);
            return false;
        }
        Hit?.Invoke(this, action);
        return true;
    }

    public bool IsCapturing
    {
        get { lock (_lock) return CapturingLocked(); }
    }

    bool CapturingLocked() =>
        _captureStartedMs >= 0 && _nowMs() - _captureStartedMs < (long)_captureLimit.TotalMilliseconds;

    public void Dispose()
    {
        Timer? timer;
        lock (_lock)
        {
            // Stops the check and voids any pending timeout without raising Ended; capture and
            // meeting state are left unchanged.
            _checking = false;
            _generation++;
            timer = _timer;
            _timer = null;
        }
        timer?.Dispose();
    }
}
