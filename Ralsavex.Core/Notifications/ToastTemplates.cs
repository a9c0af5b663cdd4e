using System.Globalization;
using System.IO;
using Ralsavex.Core.App;
using Ralsavex.Core.Errors;
using Ralsavex.Core.Pipeline;
using Ralsavex.Core.Storage;
using Ralsavex.Core.Transcription;

namespace Ralsavex.Core.Notifications;

/// <summary>
/// The ready-made notification messages (a pure Core component). The actual
/// Windows notification is created from them by the platform layer.
/// </summary>
public static partial class ToastTemplates
{
    /// <summary>Name of the toast button argument carrying the prompt identifier.</summary>
    public const string PromptIdArgument = "promptId";

    /// <summary>Name of the toast button argument carrying the notification topic of a Snooze button.</summary>
    public const string TopicArgument = "topic";

    /// <summary>Name of the argument carrying the recording key — stop a recording, or open its folder.</summary>
    public const string RecordingArgument = "recording";

    /// <summary>Name of the toast button argument carrying the restart job identifier of a repeated transcription.</summary>
    public const string JobIdArgument = "jobId";

    /// <summary>Name of the toast button argument carrying the recording duration, seconds.</summary>
    public const string DurationArgument = "durationSeconds";

    /// <summary>Hint shown once with the first recording — the tray icon is the whole interface.</summary>
    public const string PinTrayIconHint =
        "Закрепите значок Ralsavex в области уведомлений, чтобы видеть состояние записи.";

    /// <summary>
    /// Calendar toast: the event title, the participants and the actions. <paramref name="leadTime"/> shows
    /// how soon the meeting starts when it is known.
    /// </summary>
    public static InteractiveToastMessage UpcomingMeeting(
        string eventTitle,
        IReadOnlyList<string> participants,
        string eventId,
        TimeSpan? leadTime = null)
    {
        // Only the first three participants are named; the rest are counted, so five names give
        // "A, B, C и ещё 2". With no participants the whole "Участники" line is dropped, not left
        // empty.
        var shown = participants.Take(3).ToList();
        var more = participants.Count > 3 ? $" и ещё {participants.Count - 3}" : "";
        var who = shown.Count > 0 ? $"\nУчастники: {string.Join(", ", shown)}{more}" : "";
        // The event id is hashed into the prompt id, and that same id is the cause, so one
        // calendar event keeps one prompt however often it is built. The raw event id still
        // travels separately in the Record button's arguments.
        var id = "prompt:calendar:" + ToastTags.Hash(eventId);
        // Both buttons carry the same prompt id, so whichever answer arrives settles the one
        // prompt.
        return new InteractiveToastMessage(
            "Ralsavex",
            $"{UpcomingMeetingLead(leadTime)}: {eventTitle}{who}",
            [
                new ToastButton("Записать", "record", new Dictionary<string, string>
                {
                    ["eventId"] = eventId,
                    [PromptIdArgument] = id,
                }),
                new ToastButton("Пропустить", "skip", new Dictionary<string, string>
                {
                    [PromptIdArgument] = id,
                }),
            ],
            topic: "prompt")
        { Topic = "prompt", Cause = id, Urgency = NotificationUrgency.Timely };
    }

    /// <summary>
    /// Used for the calendar toast's lead phrase.
    /// </summary>
    internal static string UpcomingMeetingLead(TimeSpan? leadTime)
    {
        // An unknown lead time gives a generic "meeting soon" with no number.
        if (leadTime is not { } lead)
            return "Скоро встреча";
        // Anything under a minute, zero or negative included, reads as "in a minute" rather than
        // "0 мин".
        if (lead < TimeSpan.FromMinutes(1))
            return "Встреча через минуту";
        // Rounds up, so 4 min 10 s shows "5 мин" and the user is never told there is more time
        // than there is.
        return $"Встреча через {(int)Math.Ceiling(lead.TotalMinutes)} мин";
    }

    /// <summary>
    /// "A call is going on — record?" toast for a detected call. Its
    /// <see cref="ToastMessage.Topic"/> is "prompt" and its
    /// <see cref="ToastMessage.Cause"/> names the call.
    /// </summary>
    public static InteractiveToastMessage SpontaneousCall(
        string appName,
        string callKind,
        int pid,
        DateTimeOffset? detectedAt = null)
    {
        // The time of detection joins the cause: an app keeps its pid for its
        // whole life, so pid alone would repeat a second call of the same kind in
        // the same process.
        var id = $"prompt:call:{callKind}:{pid}:{detectedAt?.UtcTicks ?? 0}";
        // Like the calendar prompt, both buttons share the id, and the cause equals it. With no
        // detection time the tick part is 0, so calls in one process then share a cause.
        return new InteractiveToastMessage(
            "Ralsavex",
            $"Идёт звонок — записать?\n{appName}",
            [
                new ToastButton("Записать", "record", new Dictionary<string, string>
                {
                    [PromptIdArgument] = id,
                }),
                new ToastButton("Пропустить", "skip", new Dictionary<string, string>
                {
                    [PromptIdArgument] = id,
                }),
            ],
            topic: "prompt")
        { Topic = "prompt", Cause = id, Urgency = NotificationUrgency.Timely };
    }

    /// <summary>
    /// A prompt expired unanswered — a recording is NOT started. Names the
    /// other ways to start one: the tray icon and the shortcut.
    /// </summary>
    public static ToastMessage PromptExpired()
    {
        // A fixed cause, so repeated expiries count as the same event.
        return new ToastMessage(
            title: "Ralsavex",
            body: "Приглашение устарело — запись не начата. Начать запись можно из значка в трее или сочетанием клавиш.",
            topic: "prompt-expired")
        { Topic = "prompt-expired", Cause = "prompt:expired", Urgency = NotificationUrgency.Immediate };
    }

    /// <summary>
    /// Proof that a recording started. Silent: sounding off on every manual
    /// press would train the user to mute Ralsavex. Shares the recording topic,
    /// so it replaces any earlier recording toast.
    /// </summary>
    public static ToastMessage RecordingStarted(string subject)
    {
        // Every recording-state toast uses RecordingArgument as its topic, so a later start, stop
        // or failure replaces this one.
        return new ToastMessage(
            title: "Ralsavex",
            body: $"Запись начата: {subject}",
            topic: RecordingArgument)
        { Topic = RecordingArgument, Cause = "recording:started", Urgency = NotificationUrgency.Immediate, Silent = true };
    }

    /// <summary>
    /// The pass that recovered recordings a previous run died in is collapsed
    /// into one toast — they all arrive at the same moment.
    /// <paramref name="key"/> is the pass's event key: a later pass with
    /// different recordings shows a toast again.
    /// </summary>
    public static ToastMessage OrphanRecordingsRecovered(int count, string key) =>
        new(
            title: "Ralsavex",
            body: count == 1
                ? "Найдена незавершённая запись — обрабатывается автоматически."
                : $"Найдено незавершённых записей: {count} — обрабатываются автоматически.",
            topic: "orphan")
        { Topic = "orphan", Cause = "orphan:recovered:" + key, Silent = true };

    /// <summary>
    /// Dictation fallback — the recognized text is on the clipboard, the user
    /// pastes it (Ctrl+V) — because the foreground window changed while the
    /// recognition ran. The toast says that the previous clipboard content was
    /// replaced.
    /// </summary>
    public static ToastMessage DictationOnClipboard()
    {
        // The cause is stamped to the second in UTC with invariant digits, so two fallbacks in the
        // same second share a cause.
        return new ToastMessage(
            title: "Диктовка в буфере",
            body: "Активное окно сменилось, пока шло распознавание. Текст скопирован — вставьте его через Ctrl+V. "
                  + "Прежнее содержимое буфера обмена заменено.",
            topic: "dictation")
        {
            // Every fallback is its own event, so the cause carries the time.
            Topic = "dictation",
            Cause = "dictation:clipboard:" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture),
            Urgency = NotificationUrgency.Immediate,
        };
    }

    /// <summary>
    /// The terminal delivery state: the recognized text could not be inserted,
    /// so the user must not keep waiting for an insertion.
    /// </summary>
    public static ToastMessage DictationNotDelivered()
    {
        // This is stamped to the second like the clipboard fallback and shares the "dictation"
        // topic, so it replaces that toast.
        return new ToastMessage(
            title: "Ralsavex — диктовка не вставлена",
            body: "Буфер обмена занят другой программой, поэтому текст не вставлен. Голосовая запись сохранена для повторного распознавания. " +
                  "Проверьте историю диктовок в меню значка Ralsavex.",
            topic: "dictation")
        {
            Topic = "dictation",
            Cause = "dictation:not-delivered:" +
                    DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture),
            Urgency = NotificationUrgency.Immediate,
        };
    }

    /// <summary>
    /// Dictation could not run.
    /// </summary>
    /// <param name="reason">Why dictation did not run. Must be fit to show.</param>
    /// <param name="nowUtc">The current time (injected for a deterministic test); null → <see cref="DateTime.UtcNow"/>.</param>
    public static ToastMessage DictationUnavailable(string reason, DateTime? nowUtc = null)
    {
        // The reason is trimmed and gets exactly one final period: "Нет микрофона.." and "Нет
        // микрофона" both become "Нет микрофона.". An empty reason leaves a body of just ".".
        return new ToastMessage(
            title: "Ralsavex — диктовка недоступна",
            body: reason.Trim().TrimEnd('.') + ".",
            topic: "dictation-unavailable")
        {
            Topic = "dictation-unavailable",
            // The instant, to the second, is part of the cause, so every failure
            // is its own event.
            Cause = "dictation-unavailable:" + (nowUtc ?? DateTime.UtcNow).ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture),
        };
    }

    /// <summary>
    /// Dictation was stopped by a microphone problem. The body is computed by
    /// the caller and shown as it is; the toast adds no wording of its own.
    /// </summary>
    /// <remarks>
    /// The cause is instant-keyed like the one <see cref="DictationUnavailable"/> uses.
    /// </remarks>
    public static ToastMessage DictationMicrophoneFailed(string body, DateTime? nowUtc = null)
    {
        // This shares the "dictation-unavailable" topic with the other dictation failures, and the
        // "microphone" segment keeps its cause apart from DictationUnavailable's at the same
        // second.
        return new ToastMessage(
            title: "Ralsavex — диктовка",
            body: body.Trim(),
            topic: "dictation-unavailable")
        {
            Topic = "dictation-unavailable",
            Cause = "dictation-unavailable:microphone:" + (nowUtc ?? DateTime.UtcNow).ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture),
            Silent = true,
        };
    }

    /// <summary>
    /// The target field is a PASSWORD field — dictation is not inserted there.
    /// Tells the user the dictation ended and what was NOT saved, so silence is
    /// not mistaken for a recording that is waiting somewhere.
    /// </summary>
    public static ToastMessage DictationPasswordBlocked()
    {
        // A fixed cause, unlike the stamped failures, so every password block counts as the same
        // event.
        return new ToastMessage(
            title: "Ralsavex — диктовка",
            body: "В поле пароля диктовка не вставляется. Продиктованное не сохранено и не скопировано.",
            topic: "dictation-unavailable")
        {
            Topic = "dictation-unavailable",
            Cause = "dictation-password",
            Silent = true,
        };
    }

    /// <summary>
    /// Dictations of the previous launch were found at startup: the recognized
    /// text is either in the history or, with <paramref name="historyEnabled"/>
    /// off, the user is told how to get it back. Silent.
    /// </summary>
    public static ToastMessage DictationRecovered(bool historyEnabled) =>
        new(
            title: "Ralsavex — диктовка",
            body: historyEnabled
                ? "Диктовки прошлого запуска распознаны. Текст доступен в истории диктовок в меню значка Ralsavex."
                : "Найдены диктовки прошлого запуска. Включите «Показывать последние диктовки», чтобы восстановить текст при следующем запуске.",
            topic: "dictation-unavailable")
        {
            Topic = "dictation-unavailable",
            Cause = "dictation-recovered",
            Silent = true,
        };

    /// <summary>
    /// Other work is holding the recognition engine — the user's dictation
    /// waits for it. Silent.
    /// </summary>
    public static ToastMessage DictationWaitingForEngine() =>
        new(
            title: "Ralsavex — диктовка",
            body: "Диктовка ожидает освобождения движка распознавания.",
            topic: "dictation-engine-wait")
        {
            Topic = "dictation-engine-wait",
            Cause = "dictation-engine-wait",
            Silent = true,
        };

    /// <summary>
    /// Recognition finished late — the text is in the dictation history.
    /// </summary>
    public static ToastMessage DictationLateResult() =>
        new(
            title: "Ralsavex — диктовка",
            body: "Распознавание завершилось позже. Текст доступен в истории диктовок в меню значка Ralsavex.",
            topic: "dictation-late-result")
        {
            Topic = "dictation-late-result",
            Cause = "dictation-late-result",
            Silent = true,
        };

    /// <summary>
    /// Advice about a Bluetooth microphone used for dictation. The body is
    /// supplied by the caller. Silent.
    /// </summary>
    public static ToastMessage DictationBluetoothMicrophone(string body) =>
        new(
            title: "Ralsavex — диктовка",
            body: body,
            topic: "dictation-bluetooth-microphone")
        {
            Topic = "dictation-bluetooth-microphone",
            Cause = "dictation-bluetooth-microphone",
            Silent = true,
        };

    /// <summary>
    /// The settings file was damaged and the settings were reset to defaults
    /// (<see cref="SettingsStore"/>). Asks the user to check them.
    /// </summary>
    public static ToastMessage SettingsReset()
    {
        // A fixed cause, so one damaged file reports once as one event however often the reset is
        // signalled.
        return new ToastMessage(
            title: "Ralsavex",
            body: "Файл настроек Ralsavex был повреждён, настройки сброшены. Проверьте их: имя, микрофон, сочетания клавиш.",
            topic: "settings-reset")
        { Topic = "settings-reset", Cause = "settings:reset", Urgency = NotificationUrgency.Normal };
    }

    /// <summary>
    /// The processing of a recording hung. The recording is saved and will be
    /// processed again after a restart of Ralsavex. <paramref name="recordingKey"/>
    /// keeps the toast per recording.
    /// </summary>
    public static ToastMessage ProcessingStuck(string recordingKey)
    {
        // The recording key in the cause keeps each stuck recording its own event. The topic is
        // shared, so a newer stuck notice replaces the older toast.
        return new ToastMessage(
            title: "Ralsavex",
            body: "Обработка записи зависла, запись сохранена. Перезапустите Ralsavex, когда закончите текущую работу: после перезапуска запись обработается заново.",
            topic: "processing-stuck")
        { Topic = "processing-stuck", Cause = "processing-stuck:" + recordingKey, Urgency = NotificationUrgency.Normal };
    }

    /// <summary>
    /// Another build of Ralsavex is already running — in this one hotkeys,
    /// dictation and automatic recording stay off until a restart. Silent.
    /// </summary>
    public static ToastMessage OtherBuildRunning()
    {
        // Normal and silent, because this build still runs and only some features are off.
        return new ToastMessage(
            title: "Ralsavex",
            body: "Уже запущена другая сборка Ralsavex. В этой сборке горячие клавиши, диктовка и автоматическая запись выключены до перезапуска.",
            topic: "other-build-running")
        { Topic = "other-build-running", Cause = "other-build-running", Urgency = NotificationUrgency.Normal, Silent = true };
    }

    /// <summary>
    /// The system audio carrying the other side's voices stopped being recorded
    /// mid-recording. The recording continues from the microphone while Ralsavex
    /// tries to reconnect. Immediate.
    /// </summary>
    public static ToastMessage SystemAudioLost()
    {
        // Both this and SystemAudioRestored use one topic with different causes, so the pair
        // replace each other and are told apart by cause.
        return new ToastMessage(
            title: "Ralsavex — собеседники не записываются",
            body: "Звук компьютера сейчас не записывается: его заняла другая программа или устройство вывода не отвечает. "
                  + "Ваш голос записывается, Ralsavex пробует подключиться снова.",
            topic: "system-audio-lost")
        { Topic = "system-audio-lost", Cause = "system-audio-lost", Urgency = NotificationUrgency.Immediate };
    }

    /// <summary>
    /// The other side's audio is recorded again. Shares the topic of
    /// <see cref="SystemAudioLost"/>, so it replaces that warning. Silent.
    /// </summary>
    public static ToastMessage SystemAudioRestored()
    {
        // Silent, because recovery needs no action. It is still Immediate, so it replaces the
        // warning right away.
        return new ToastMessage(
            title: "Ralsavex — собеседники снова записываются",
            body: "Звук компьютера снова записывается.",
            topic: "system-audio-lost")
        { Topic = "system-audio-lost", Cause = "system-audio-restored", Urgency = NotificationUrgency.Immediate, Silent = true };
    }

    /// <summary>
    /// Suspicion that the other side is missing from the recording — the user
    /// is heard, but no voices of the other side for several minutes. The
    /// recording keeps going.
    /// </summary>
    public static ToastMessage OtherSideSilent(string appName) =>
        new(
            title: "Ralsavex — не слышно собеседников",
            body: $"Уже несколько минут в записи нет голосов собеседников ({appName.Trim()}), "
                  + "хотя вас слышно. Проверьте, что звук звонка включён и идёт через этот компьютер. "
                  + "Запись продолжается.",
            topic: "system-audio-suspected")
        {
            Topic = "system-audio-suspected",
            Cause = "system-audio-suspected",
            Urgency = NotificationUrgency.Immediate,
        };

    /// <summary>
    /// The computer slept during a call: the earlier recording stopped and was
    /// saved, and a new recording was started for the ongoing call.
    /// </summary>
    public static ToastMessage RecordingResumedAfterSleep(string appName) =>
        new(
            title: "Ralsavex — запись продолжена",
            body: "Компьютер уходил в сон, прежняя запись остановилась и сохранена. Звонок идёт — начата новая запись: "
                  + appName.Trim() + ".",
            topic: "recording-resumed-sleep")
        {
            Topic = "recording-resumed-sleep",
            Cause = "recording-resumed-sleep",
            Urgency = NotificationUrgency.Immediate,
        };

    /// <summary>
    /// The computer slept during a call and the recording stopped; the call is
    /// still going, so the user is asked whether to record it again.
    /// </summary>
    public static InteractiveToastMessage CallContinuesAfterSleep(
        string appName,
        string callKind,
        int pid,
        DateTimeOffset wokeAt)
    {
        // The "sleep" segment keeps this cause apart from a SpontaneousCall prompt for the same
        // pid. The wake time is required here, so each wake makes a new prompt.
        var id = $"prompt:call:sleep:{callKind}:{pid}:{wokeAt.UtcTicks}";
        // Immediate, not Timely like the other call prompts, because the call is already being
        // missed while it goes unrecorded.
        return new InteractiveToastMessage(
            "Ralsavex — запись остановлена",
            "Звонок продолжается — записать?\n" + appName.Trim()
                + ". Пока компьютер спал, запись остановилась, записанное сохранено.",
            [
                new ToastButton("Записать", "record", new Dictionary<string, string>
                {
                    [PromptIdArgument] = id,
                }),
                new ToastButton("Пропустить", "skip", new Dictionary<string, string>
                {
                    [PromptIdArgument] = id,
                }),
            ],
            topic: "prompt")
        { Topic = "prompt", Cause = id, Urgency = NotificationUrgency.Immediate };
    }

    /// <summary>
    /// The recording that was running when the PC went to sleep was stopped.
    /// </summary>
    public static ToastMessage RecordingStoppedOnSleep()
        => RecordingProblem("Запись остановлена при переходе в спящий режим.", "recording:stopped:sleep");

    /// <summary>
    /// The recording's audio capture failed; what was already recorded is saved
    /// and will be processed.
    /// </summary>
    public static ToastMessage RecordingStoppedByCaptureFailure(Exception ex)
        => RecordingProblem("Запись остановлена: " + UserFacing.Describe(ex) + ". Записанное сохранено и будет обработано.",
            "recording:stopped:capture");

    /// <summary>
    /// The call the recording was attached to ended. The recording is saved and
    /// will be processed. Silent, without a popup.
    /// </summary>
    public static ToastMessage RecordingStoppedAfterCall() =>
        new(
            title: "Ralsavex — запись остановлена",
            body: "Звонок завершён. Записанное сохранено и будет обработано.",
            topic: RecordingArgument)
        { Topic = RecordingArgument, Cause = "recording:stopped:call-ended", Urgency = NotificationUrgency.Immediate, Silent = true, SuppressPopup = true };

    /// <summary>
    /// The call ended, but the recording was started by hand, so it is deliberately left
    /// running. Immediate: the user must know the microphone is still recorded.
    /// </summary>
    public static ToastMessage CallEndedRecordingContinues() =>
        new(
            title: "Ralsavex — запись продолжается",
            body: "Звонок завершён, но запись начата вручную и не остановлена. Остановите её из меню значка Ralsavex, когда закончите.",
            topic: NotificationTopics.CallEndedRecordingContinues)
        {
            Topic = NotificationTopics.CallEndedRecordingContinues,
            Cause = NotificationTopics.CallEndedRecordingContinues,
            Urgency = NotificationUrgency.Immediate,
        };

    /// <summary>
    /// The recording was stopped because the battery is almost empty. What was
    /// recorded is saved and will be processed.
    /// </summary>
    public static ToastMessage RecordingStoppedOnBatteryCritical() =>
        RecordingProblem("Запись остановлена: батарея почти разряжена. Записанное сохранено и будет обработано.",
            "recording:stopped:battery");

    /// <summary>
    /// The recording's microphone was switched to another device; the recording
    /// goes on.
    /// </summary>
    public static ToastMessage MicrophoneSwitched(string deviceName) =>
        new(
            title: "Ralsavex — микрофон переключён",
            // The device's own name so the user knows which one took over; without
            // a name the toast still says the recording goes on.
            body: string.IsNullOrWhiteSpace(deviceName)
                ? "Запись продолжается с другого микрофона."
                : "Запись продолжается с «" + deviceName.Trim() + "».",
            topic: "mic-switched")
        {
            Topic = "mic-switched",
            Cause = "mic-switched",
            Urgency = NotificationUrgency.Immediate,
        };

    /// <summary>
    /// The microphone disconnected during a recording: the user's voice is
    /// missing until it returns, the other side is recorded as usual.
    /// </summary>
    public static ToastMessage MicrophoneLost() =>
        new(
            title: "Ralsavex — микрофон отключился",
            body: "Вашего голоса не будет в записи, пока микрофон не вернётся. Собеседники пишутся как обычно.",
            topic: "mic-lost")
        {
            Topic = "mic-lost",
            Cause = "mic-lost",
            Urgency = NotificationUrgency.Immediate,
        };

    /// <summary>
    /// The microphone track carries complete silence — the user's voice may be
    /// missing from the recording. Asks the user to check whether the
    /// microphone is muted in Windows or on the headset.
    /// </summary>
    public static ToastMessage MicrophoneSilent() =>
        new(
            title: "Ralsavex — похоже, микрофон не пишется",
            body: "С микрофона приходит полная тишина — вашего голоса может не быть в записи. Проверьте, "
                  + "не выключен ли микрофон в Параметрах → Звук → Ввод или кнопкой на гарнитуре.",
            topic: "mic-silent")
        {
            Topic = "mic-silent",
            Cause = "mic-silent",
            Urgency = NotificationUrgency.Immediate,
        };

    /// <summary>
    /// Free space at recording start is low. Timely (the recording starts
    /// anyway): a warning, not a failure.
    /// </summary>
    public static ToastMessage LowDiskSpaceBeforeRecording(long availableBytes) =>
        new(
            title: "Ralsavex",
            body: "Мало места: осталось " + DiskSpacePolicy.FormatGigabytes(availableBytes) + " ГБ — запись может оборваться.",
            topic: "disk-space")
        { Topic = "disk-space", Urgency = NotificationUrgency.Timely };

    /// <summary>
    /// Free space fell too low while recording — the recording is stopped and
    /// kept, so what was recorded is not lost.
    /// </summary>
    public static ToastMessage RecordingStoppedOnLowDiskSpace(long availableBytes) =>
        new(
            title: "Ralsavex — мало места на диске",
            body: "Осталось " + DiskSpacePolicy.FormatGigabytes(availableBytes) +
                  " ГБ — запись остановлена, чтобы не потерять уже записанное.",
            topic: RecordingArgument)
        { Topic = RecordingArgument, Cause = "recording:stopped:disk-space", Urgency = NotificationUrgency.Immediate };

    /// <summary>
    /// The recording was too short to produce a transcript.
    /// </summary>
    public static ToastMessage RecordingTooShort(double minSeconds, string? recordingKey = null)
    {
        // The recording key, like every other notice about a recording;
        // "unknown" when a caller passes none.
        var key = recordingKey ?? "unknown";
        // Topic and cause follow the recording key, so notices about one recording replace each
        // other. With no key they all collapse onto "unknown". minSeconds is formatted with no
        // decimals, so 1.5 shows as "2".
        return new ToastMessage(
            title: "Ralsavex",
            body: $"Запись слишком короткая (менее {minSeconds:0} с) — попробуйте ещё раз.",
            topic: NotificationTopics.Result(key))
        { Topic = NotificationTopics.Result(key), Cause = NotificationTopics.Result(key) + ":too-short", SummaryLine = "Не обработано коротких записей" };
    }

    /// <summary>
    /// Starting a manual recording failed. A press with no visible effect is
    /// the failure this exists to name.
    /// </summary>
    public static ToastMessage RecordingStartFailed(Exception ex) =>
        new(
            title: "Ralsavex — запись не началась",
            body: "Не удалось начать запись: " + UserFacing.Describe(ex) + ".",
            topic: RecordingArgument)
        { Topic = RecordingArgument, Cause = "recording:start-failed", Urgency = NotificationUrgency.Immediate };

    /// <summary>
    /// An automatic call-triggered recording did not start; only a visible
    /// failure can tell the user why Ralsavex remained silent.
    /// </summary>
    public static ToastMessage AutoRecordStartFailed(string appName, Exception ex) =>
        new(
            title: "Ralsavex — запись не началась",
            body: $"Не удалось начать запись «{appName}»: {UserFacing.Describe(ex)}.",
            topic: RecordingArgument)
        { Topic = RecordingArgument, Cause = "recording:start-failed", Urgency = NotificationUrgency.Immediate };

    /// <summary>
    /// Stopping a recording failed.
    /// </summary>
    public static ToastMessage RecordingStopFailed(Exception ex) =>
        RecordingProblem("Не удалось остановить запись: " + UserFacing.Describe(ex) + ".", "recording:stop-failed");

    /// <summary>
    /// A recording was refused because the local recognition model is not
    /// downloaded, with the action to fix it.
    /// </summary>
    public static InteractiveToastMessage ModelNotDownloadedPrompt(string variant)
    {
        // Clicking the toast body does the same as the button, so both routes lead to the model
        // settings.
        return new InteractiveToastMessage(
            title: "Ralsavex — запись не началась",
            body: $"Модель распознавания {variant} не скачана. Скачайте её в настройках.",
            actions: new[]
            {
                new ToastButton("Открыть настройки", "open-settings-model"),
            },
            clickAction: "open-settings-model",
            topic: "model")
        { Topic = "model", Cause = "model:missing", Urgency = NotificationUrgency.Immediate };
    }

    /// <summary>
    /// A recording was refused because the GigaAM model is not on this computer, with the
    /// action to fix it. Shares the missing-model cause, so it is withdrawn once the model is
    /// ready.
    /// </summary>
    public static InteractiveToastMessage BundledModelUnavailablePrompt()
    {
        return new InteractiveToastMessage(
            title: "Ralsavex — запись не началась",
            body: "Модель распознавания GigaAM не скачана. Скачайте её в настройках.",
            actions: new[]
            {
                new ToastButton("Открыть настройки", "open-settings-model"),
            },
            clickAction: "open-settings-model",
            topic: "model")
        { Topic = "model", Cause = NotificationTopics.ModelMissingCause, Urgency = NotificationUrgency.Immediate };
    }
    /// <summary>
    /// The bundled recognition runtime could not start on this CPU — the user
    /// must learn WHY recognition does not run, not get nothing.
    /// </summary>
    public static ToastMessage HardwareIncompatible(string runtimeName)
    {
        // The runtime name goes only into the cause, so each runtime that fails reports once,
        // while the text stays the same.
        return new ToastMessage(
            title: "Ralsavex — модель не запускается",
            body: "Не удалось запустить распознавание на этом процессоре. " +
                  "Переустановите Ralsavex; если не поможет — процессор может не поддерживать AVX2.",
            topic: "model")
        { Topic = "model", Cause = "model:runtime:" + runtimeName };
    }

    /// <summary>
    /// A new global hotkey could not be registered and the previous combination
    /// could not be put back either.
    /// </summary>
    public static ToastMessage HotkeyLost() =>
        new(
            title: "Ralsavex — горячая клавиша",
            body: "Не удалось назначить новое сочетание клавиш и вернуть прежнее. " +
                  "Перезапустите Ralsavex или назначьте другое сочетание в настройках.",
            topic: "system")
        { Topic = "system", Cause = "system:hotkey-lost" };
    /// <summary>
    /// The setup wizard was requested but could not be opened. A button that
    /// does nothing is a false promise, so the failure is said out loud.
    /// </summary>
    public static ToastMessage WizardOpenFailed() =>
        new(
            title: "Ralsavex",
            body: "Не удалось открыть мастер настройки. Откройте Настройки → Подключение и попробуйте снова.",
            topic: "system")
        { Topic = "system", Cause = "system:wizard-failed" };
    /// <summary>
    /// A dictation clip that could not be recognized, with a button and click that open the
    /// dictation folder.
    /// </summary>
    public static InteractiveToastMessage DictationRecognitionFailed(string clipPath)
    {
        return new InteractiveToastMessage(
            title: "Ralsavex — диктовка",
            body: "Не распознано, клип сохранён.",
            actions: new[]
            {
                new ToastButton("Открыть", "open-dictation-folder"),
            },
            clickAction: "open-dictation-folder",
            topic: "dictation-failed")
        {
            // The cause takes the clip's file name without folder or extension, so each clip is
            // its own event. Clips with the same name in different folders would collide.
            Topic = "dictation-failed",
            Cause = "dictation-failed:" + Path.GetFileNameWithoutExtension(clipPath),
            Urgency = NotificationUrgency.Immediate,
            Silent = true,
        };
    }
    // The jobId becomes the recording key for the rest of the job's life, so
    // the recording-oriented toast vocabulary (NotificationTopics) is reused.

    /// <summary>
    /// The job's recording key.
    /// </summary>
    public static string UploadKey(Guid jobId) => jobId.ToString("N");

    /// <summary>
    /// The recording was sent to the server.
    /// </summary>
    public static ToastMessage UploadedToServer(Guid jobId)
    {
        // "N" gives 32 hex digits with no hyphens. That same key names the job's topic in every
        // upload toast, so each stage of one job replaces the previous one.
        var key = UploadKey(jobId);
        return new ToastMessage(
            title: "Ralsavex",
            body: "Запись отправлена на сервер",
            topic: NotificationTopics.Result(key))
        { Topic = NotificationTopics.Result(key), Cause = NotificationTopics.Result(key) + ":sent", SummaryLine = "Отправлено записей на сервер" };
    }

    /// <summary>
    /// The job was not sent for lack of a connection; it is sent once the
    /// connection returns. Per-job topic: a later job must not erase this one.
    /// </summary>
    public static ToastMessage UploadNotSent(Guid jobId)
    {
        // The key comes from the same UploadKey call, so this toast replaces "sent" or a later
        // outcome of the same job rather than stacking.
        var key = UploadKey(jobId);
        return new ToastMessage(
            title: "Ralsavex",
            body: "Запись не отправлена — отправим, когда появится связь",
            topic: NotificationTopics.Result(key))
        { Topic = NotificationTopics.Result(key), Cause = NotificationTopics.Result(key) + ":not-sent", SummaryLine = "Ждут отправки записей" };
    }

    /// <summary>
    /// The computer has no audio output device — only the microphone is
    /// recorded, and the other side from the speakers will not be heard.
    /// </summary>
    public static ToastMessage SystemAudioUnavailable()
    {
        // The fixed "system" topic is shared with the license, hotkey and wizard toasts, so the
        // newest of them replaces the others.
        return new ToastMessage(
            title: "Ralsavex",
            body: "На этом компьютере нет устройства вывода звука — записывается только микрофон. Собеседников из колонок слышно не будет.",
            topic: "system")
        { Topic = "system", Cause = "system:no-output-device", SummaryLine = "Запись только с микрофона" };
    }

    /// <summary>
    /// The server's license is inactive — the recordings are kept and sent once
    /// the administrator renews it.
    /// </summary>
    public static ToastMessage LicenseInactive()
    {
        // The cause is per-condition, not per-job, so many parked jobs give one license notice.
        return new ToastMessage(
            title: "Ralsavex",
            body: "Лицензия сервера неактивна — записи сохранены и уйдут, когда администратор продлит лицензию.",
            topic: "system")
        { Topic = "system", Cause = "system:license-inactive", SummaryLine = "Ждут продления лицензии сервера" };
    }

    /// <summary>
    /// Recordings made for another server are held: they stay on this computer and are not sent
    /// to the server Ralsavex now points at.
    /// </summary>
    public static ToastMessage OtherServerHeld()
    {
        // One per-condition cause, like the license notice, so many held rows give one notice.
        return new ToastMessage(
            title: "Ralsavex",
            body: "Есть записи, сделанные для другого сервера. Они сохранены на компьютере и не отправляются на текущий сервер.",
            topic: "system")
        { Topic = "system", Cause = "system:other-server-held", SummaryLine = "Не отправлено записей другого сервера" };
    }

    /// <summary>
    /// "Распознавание выключено для вашей учётной записи" — the per-user
    /// distinction from a server outage. The action leads to a human (admin),
    /// the audio is preserved.
    /// </summary>
    public static ToastMessage ServerRecognitionDisabled(Guid jobId)
    {
        // This uses the per-job topic, so it replaces that job's earlier upload toast.
        var key = UploadKey(jobId);
        return new ToastMessage(
            title: "Ralsavex — запись не отправлена",
            body: "Распознавание на сервере не включено для вашей учётной записи. Обратитесь к администратору — аудио сохранено, отправим его позже.",
            topic: NotificationTopics.Result(key))
        { Topic = NotificationTopics.Result(key), Cause = NotificationTopics.Result(key) + ":server-asr-off", SummaryLine = "Ждут включения распознавания на сервере" };
    }

    /// <summary>
    /// The server never accepted the audio. It stays in the recordings folder
    /// and another attempt is made at the next launch.
    /// </summary>
    public static ToastMessage AudioUploadGivenUp(Guid jobId)
    {
        // The same ":given-up" cause suffix is used as in UploadGivenUp, so for one job the two
        // count as the same event.
        var key = UploadKey(jobId);
        return new ToastMessage(
            title: "Ralsavex — запись не отправлена",
            body: "Сервер так и не принял аудио. Оно сохранено в папке записей Ralsavex, попробуем снова при следующем запуске.",
            topic: NotificationTopics.Result(key))
        { Topic = NotificationTopics.Result(key), Cause = NotificationTopics.Result(key) + ":given-up", SummaryLine = "Не отправлено записей" };
    }

    /// <summary>
    /// The server could not recognize the recording; the audio is kept in the
    /// recordings folder.
    /// </summary>
    public static ToastMessage ServerRecognitionFailed(Guid jobId)
    {
        // The per-job key keeps this failure apart from other jobs' toasts.
        var key = UploadKey(jobId);
        return new ToastMessage(
            title: "Ralsavex — запись не распознана",
            body: "Сервер не смог распознать запись. Аудио сохранено в папке записей Ralsavex — сообщите администратору.",
            topic: NotificationTopics.Result(key))
        { Topic = NotificationTopics.Result(key), Cause = NotificationTopics.Result(key) + ":server-failed", SummaryLine = "Не распознано сервером записей" };
    }

    /// <summary>
    /// The server refused the audio (file too large or a bad request) — unlike
    /// a network or server problem, sending the SAME file again will not help.
    /// </summary>
    public static ToastMessage AudioRejected(Guid jobId)
    {
        // The ":rejected" cause suffix keeps this apart from the retryable given-up cases.
        var key = UploadKey(jobId);
        return new ToastMessage(
            title: "Ralsavex — запись не отправлена",
            body: "Сервер отклонил аудио (слишком большой файл или неверный запрос). Аудио сохранено в папке записей Ralsavex.",
            topic: NotificationTopics.Result(key))
        { Topic = NotificationTopics.Result(key), Cause = NotificationTopics.Result(key) + ":rejected", SummaryLine = "Отклонено сервером записей" };
    }

    /// <summary>
    /// The server never accepted the recording and no more retries follow; the
    /// transcript is kept in the recordings folder.
    /// </summary>
    public static ToastMessage UploadGivenUp(Guid jobId)
    {
        // The summary line differs from AudioUploadGivenUp's, so the tally tells the two kinds
        // apart even though their causes match.
        var key = UploadKey(jobId);
        return new ToastMessage(
            title: "Ralsavex — запись не отправлена",
            body: "Сервер так и не принял запись, повторов больше не будет. Расшифровка сохранена в папке записей Ralsavex.",
            topic: NotificationTopics.Result(key))
        { Topic = NotificationTopics.Result(key), Cause = NotificationTopics.Result(key) + ":given-up", SummaryLine = "Не отправлено записей (повторов не будет)" };
    }

    /// <summary>
    /// The server refused the recording, with its reason when it gave one. The
    /// transcript is kept; the user can resend from the tray menu.
    /// </summary>
    public static ToastMessage UploadRefused(Guid jobId, string reason)
    {
        // A blank or missing reason drops the colon clause; otherwise the reason is trimmed and
        // ends with exactly one period.
        var key = UploadKey(jobId);
        var refused = string.IsNullOrWhiteSpace(reason)
            ? "Сервер не принял запись."
            : "Сервер не принял запись: " + reason.Trim().TrimEnd('.') + ".";
        return new ToastMessage(
            title: "Ralsavex — сервер не принял запись",
            body: refused + " Расшифровка сохранена. Когда причина будет устранена, выберите «Повторить отправку» в меню значка Ralsavex.",
            topic: NotificationTopics.Result(key))
        { Topic = NotificationTopics.Result(key), Cause = NotificationTopics.Result(key) + ":refused", SummaryLine = "Не принято сервером записей" };
    }

    /// <summary>
    /// The audio waits for recognition: the server does not recognize for this
    /// user and the local model cannot do it either. The text names the local
    /// model problem when there is one.
    /// </summary>
    public static ToastMessage AudioWaitsForServerRecognition(
        Guid jobId,
        GigaAmModelFault? localModelFault = null,
        bool modelDownloadsDisabled = false)
    {
        // The retry item is named once here so both wordings quote the same menu label.
        var key = UploadKey(jobId);
        var retryItem = "«Повторить отправку»";
        // When there is a local model problem, the text is about downloading the model. Without
        // one, it blames the missing server recognition and the absent model.
        var modelProblem = BundledModelTexts.RecognitionProblem(localModelFault, modelDownloadsDisabled);
        var body = modelProblem != null
            ? modelProblem + " Аудио сохранено: после скачивания модели выберите " + retryItem
              + " в меню значка Ralsavex — или запись уйдёт сама, когда администратор включит распознавание на сервере."
            : "Распознавание на сервере не включено для вашей учётной записи, а модели на этом компьютере нет. "
              + "Аудио сохранено: когда администратор включит распознавание, запись уйдёт сама или по пункту "
              + retryItem + " в меню значка Ralsavex.";
        // The ":server-asr-parked" cause differs from ServerRecognitionDisabled's
        // ":server-asr-off", but both share the summary line.
        return new ToastMessage(
            title: "Ralsavex — запись не распознана",
            body: body,
            topic: NotificationTopics.Result(key))
        { Topic = NotificationTopics.Result(key), Cause = NotificationTopics.Result(key) + ":server-asr-parked", SummaryLine = "Ждут включения распознавания на сервере" };
    }

    /// <summary>
    /// The recording exceeds the server's per-track limit; the audio is kept and
    /// automatic sending stops. Silent.
    /// </summary>
    public static ToastMessage AudioTooLarge(Guid jobId) =>
        new(
            title: "Ralsavex",
            body: "Запись больше предела сервера: 512 МБ на дорожку. Аудио сохранено; автоматическая отправка остановлена.",
            topic: "audio-too-large")
        { Topic = "audio-too-large", Cause = "audio-too-large:" + jobId.ToString("D"), Urgency = NotificationUrgency.Normal, Silent = true };

    /// <summary>
    /// The user's transcripts are ready. Silent and counted in the summary.
    /// </summary>
    public static ToastMessage MyTranscriptsReady(int count, string cause) =>
        new(
            title: "Ralsavex",
            body: count == 1
                ? "Расшифровка готова"
                : $"Готово {count} {RussianPlural.Choose(count, "расшифровка", "расшифровки", "расшифровок")}",
            topic: "my-transcripts")
        { Topic = "my-transcripts", Cause = cause, Urgency = NotificationUrgency.Normal, Silent = true, SummaryLine = "Готовые расшифровки" };

    /// <summary>
    /// The server could not process a recording; the audio is kept. Silent and
    /// counted in the summary.
    /// </summary>
    public static ToastMessage ServerTranscriptFailed(string cause) =>
        new(
            title: "Ralsavex",
            body: "Сервер не смог обработать запись. Аудио сохранено; откройте последний сбой.",
            topic: "server-transcript-failed")
        { Topic = "server-transcript-failed", Cause = cause, Urgency = NotificationUrgency.Normal, Silent = true, SummaryLine = "Сбои обработки на сервере" };

    /// <summary>
    /// The recording has been paused for 15 minutes — a reminder to resume it
    /// from the tray menu if the meeting is still going on.
    /// </summary>
    public static InteractiveToastMessage RecordingPauseReminder() =>
        new(
            "Ralsavex — запись на паузе",
            "Запись на паузе уже 15 минут. Продолжите её из меню значка Ralsavex, если встреча ещё идёт.",
            [],
            topic: "recording-paused")
        { Topic = "recording-paused", Urgency = NotificationUrgency.Immediate };

    /// <summary>
    /// A transcription failure with its supportable reason. A recording of its
    /// own gets a button to open its folder and, when the duration is known, a
    /// repeat; the transcription is repeated through
    /// <see cref="Pipeline.TranscriptionRetry"/>.
    /// </summary>
    /// <param name="startedAt">When the recording began (minutes precision in the notice).</param>
    public static InteractiveToastMessage TranscriptionFailed(
        UploadFailureReason reason,
        string? recordingKey = null, DateTime? startedAt = null, TimeSpan? duration = null,
        Guid? jobId = null, string? why = null)
    {
        // With no key, every such failure shares the "unknown" topic and replaces the last one.
        var key = recordingKey ?? "unknown";
        // A Local time is shown as it is. Any other kind, including Unspecified, is treated as UTC
        // and converted. An Unspecified local value would therefore be shifted.
        var when = startedAt is { } t
            ? " " + (t.Kind == DateTimeKind.Local ? t : DateTime.SpecifyKind(t, DateTimeKind.Utc).ToLocalTime()).ToString("HH:mm", CultureInfo.InvariantCulture)
            : "";

        // These buttons are built per call, so a notice without a usable key still gets a folder
        // button.
        var actions = new List<ToastButton>();

        // A recording's own key opens its folder; anything else opens the
        // folder button without arguments.
        var clickArguments = new Dictionary<string, string>();
        // Only a real recording key is put into arguments. Other values, such as "unknown", would
        // point the folder and retry actions at nothing.
        if (Pipeline.TranscriptionRetry.IsRecordingKey(recordingKey))
        {
            // The same dictionary is used as the folder button's arguments.
            clickArguments[RecordingArgument] = recordingKey!;
            actions.Add(new ToastButton("Открыть папку", "open-recording-folder", clickArguments));
            // A repeat needs the duration. Without it, the recording still gets its folder button
            // but no retry.
            if (duration is { } d)
            {
                // The duration goes in invariant seconds with up to three decimals, so 90.5 s
                // becomes "90.5" whatever the user's locale.
                var repeatArguments = new Dictionary<string, string>
                {
                    [RecordingArgument] = recordingKey!,
                    [DurationArgument] = d.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture),
                };
                // Correlation only: the engine repeats by recording key.
                if (jobId is { } id) repeatArguments[JobIdArgument] = id.ToString("D");
                // This button sits after the folder button, so the folder stays the first action.
                actions.Add(new ToastButton("Повторить", "retry-transcription", repeatArguments));
            }
        }
        else
        {
            // This button has no arguments, so it opens the folder without pointing at a
            // recording.
            actions.Add(new ToastButton("Открыть папку", "open-recording-folder"));
        }

        // The supportable reason: the server's own answer when it gave one,
        // otherwise a client-side classification by failure reason.
        var trimmed = why?.Trim();
        // The server text gets its first letter capitalized and at most one added period: "файл
        // пуст" becomes "Файл пуст.". A blank or whitespace-only answer falls back to the
        // classified reason.
        var reasonText = string.IsNullOrEmpty(trimmed)
            ? "Причина: " + LocalizeReason(reason) + "."
            : char.ToUpperInvariant(trimmed[0]) + trimmed[1..] + (trimmed.EndsWith('.') ? "" : ".");

        // clickArgument is null, so clicking the toast body opens the folder without the recording
        // argument, even when the button has one.
        return new InteractiveToastMessage(
            title: "Ralsavex — обработка не удалась",
            body: $"Запись{when} не расшифрована. Аудио сохранено. {reasonText}",
            actions: actions,
            clickAction: "open-recording-folder",
            topic: NotificationTopics.Result(key),
            clickArgument: null)
        { Topic = NotificationTopics.Result(key), Cause = NotificationTopics.Result(key) + ":not-processed", SummaryLine = "Не обработано записей" };
    }
    /// <summary>
    /// The microphone is denied — a capture cannot start. Opens the Microphone
    /// privacy settings page on click.
    /// </summary>
    public static InteractiveToastMessage MicrophonePermissionDenied()
    {
        // Clicking the body and pressing the button open the same privacy page.
        return new InteractiveToastMessage(
            title: "Ralsavex",
            body: "Нет доступа к микрофону. Откройте параметры конфиденциальности Windows → Микрофон и разрешите доступ классическим приложениям.",
            actions: new[]
            {
                new ToastButton("Открыть Параметры", "open-mic-settings"),
            },
            clickAction: "open-mic-settings",
            topic: "permissions")
        { Topic = "permissions", Cause = "permissions:microphone", Urgency = NotificationUrgency.Immediate };
    }

    /// <summary>
    /// The app must be paired again — the user is sent to the setup wizard.
    /// </summary>
    public static InteractiveToastMessage ReauthorizationRequired()
    {
        // This toast is snoozed under its own topic "pairing", matching the topic the toast uses.
        return new InteractiveToastMessage(
            title: "Ralsavex",
            body: "Требуется повторная привязка. Откройте мастер настройки.",
            actions: new[]
            {
                new ToastButton("Привязать", "open-wizard"),
                SnoozeButton("pairing"),
            },
            clickAction: "open-wizard",
            topic: "pairing")
        { Topic = "pairing", Cause = "pairing:reauth" };
    }

    /// <summary>
    /// Any value not listed, including new ones, shows as "unknown error" rather than failing.
    /// </summary>
    private static string LocalizeReason(UploadFailureReason reason) => reason switch
    {
        UploadFailureReason.Network => "проблемы с сетью",
        UploadFailureReason.Server => "ошибка сервера",
        UploadFailureReason.Local => "локальная ошибка",
        _ => "неизвестная ошибка",
    };

    /// <summary>
    /// This is shared by the stop-style problems so that they all replace one recording toast at
    /// Immediate urgency.
    /// </summary>
    private static ToastMessage RecordingProblem(string body, string cause) =>
        new(
            title: "Ralsavex",
            body: body,
            topic: RecordingArgument)
        { Topic = RecordingArgument, Cause = cause, Urgency = NotificationUrgency.Immediate };

    /// <summary>
    /// The topic argument tells the handler which topic to snooze, so each prompt snoozes only its
    /// own kind.
    /// </summary>
    private static ToastButton SnoozeButton(string topic) =>
        new("Позже", "snooze", new Dictionary<string, string>
        {
            [TopicArgument] = topic,
        });

    /// <summary>
    /// Setup is not finished: the person name, the pairing or the
    /// administrator's approval is missing.
    /// </summary>
    public static InteractiveToastMessage SetupRequired()
    {
        // Normal urgency, because this is a standing reminder; the action variant below is the
        // immediate one.
        return new InteractiveToastMessage(
            title: "Ralsavex",
            body: "Чтобы записывать встречи, завершите настройку: введите имя, выполните привязку и дождитесь одобрения администратора.",
            actions: new[]
            {
                new ToastButton("Настроить", "open-setup"),
                SnoozeButton("setup"),
            },
            clickAction: "open-setup",
            topic: "setup")
        { Topic = "setup", Cause = "setup:missing-token", Urgency = NotificationUrgency.Normal };
    }

    /// <summary>
    /// The shortcut/tray action counterpart of <see cref="SetupRequired"/>.
    /// The user just asked for a recording, so the answer is immediate.
    /// </summary>
    public static ToastMessage SetupRequiredForAction()
    {
        // The ":action" cause keeps this apart from the reminder, while the shared "setup" topic
        // makes one replace the other.
        return new ToastMessage(
            title: "Ralsavex",
            body: "Завершите настройку, чтобы начать запись.",
            topic: "setup")
        { Topic = "setup", Cause = "setup:missing-token:action", Urgency = NotificationUrgency.Immediate };
    }

    /// <summary>
    /// Processing is still running at exit — the exit waits for it, with a live
    /// percentage, up to a deadline. The text says what happens when the
    /// deadline arrives: processing continues at the next launch and the
    /// recording is not lost.
    /// </summary>
    /// <param name="percent">The processing progress as the job reports it, 0–1.</param>
    /// <param name="seconds">The exit deadline, shown as the finite upper bound.</param>
    public static ToastMessage FinishingProcessingOnExit(double percent, int seconds)
    {
        // Progress is clamped to 0–1 before rounding, so 0.456 shows "46 %" and a stray 1.2 shows
        // "100 %".
        var shown = (int)Math.Round(Math.Clamp(percent, 0, 1) * 100);
        // The "exit" topic with a fixed cause means each progress update replaces the toast
        // instead of stacking.
        return new ToastMessage(
            title: "Ralsavex",
            body: $"Завершаю обработку… {shown} %. Если не успею за {seconds} с, "
                + "продолжу при следующем запуске — запись не потеряется.",
            topic: "exit")
        { Topic = "exit", Cause = "exit:finishing", Urgency = NotificationUrgency.Immediate };
    }
}
