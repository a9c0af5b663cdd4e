/*
 * Builds the user-facing Russian text and the toast messages for the own-server update flow:
 * offers, busy deferrals, withdrawn versions, rollbacks and rejected signatures. OwnUpdateTexts
 * holds fixed strings and formatters that read only Version, Mandatory and Notes from an
 * OwnUpdateDecision. OwnUpdateToasts assembles those strings into InteractiveToastMessage or
 * ToastMessage objects, each tagged with a Topic and a Cause. The Available toast takes its Cause
 * from OwnUpdateAnnouncePolicy.Cause, so a mandatory offer built in a different minute carries a
 * different cause.
 */
using Ralsavex.Core.Notifications;

namespace Ralsavex.Core.Updates;

public static class OwnUpdateTexts
{
    /// <summary>
    /// Maximum number of release-note characters shown in a toast body. ToastBody cuts longer notes
    /// to this length without adding an ellipsis; for example, 300 trimmed characters become the
    /// first 240.
    /// </summary>
    public const int ToastNotesLimit = 240;
    public const string ToastBodyWithoutNotes = "Нажмите «Обновить», чтобы установить.";
    public const string UpdateBusy = "Ralsavex закончит запись и обработку и обновится";
    public const string UpdateAskAfterWork = "Ralsavex докачает обновление после записи и обработки и предложит его установить";
    public const string RollbackBusy = "Ralsavex закончит запись и обработку и откатится";
    public const string StatusBlocked = "Эта версия отозвана — рекомендуем откатить";
    public const string RolledBackBody = "Если что-то не так — обратитесь к администратору.";
    public const string NoKeptCopy = "Предыдущая версия не сохранена";
    public const string WithdrawnNoTarget =
        "Эта версия отозвана администратором, но версии для отката нет. Обратитесь к администратору.";
    public const string KeptCopyDamaged =
        "Файл обновления повреждён или подменён — контрольная сумма не совпала";
    public const string DownloadChanged =
        "Скачанный файл обновления изменился после проверки — установка отменена. Проверьте обновления ещё раз.";
    public const string CheckFailed = "Не удалось проверить обновления";
    public const string CheckInProgress = "Обновление уже проверяется или устанавливается — дождитесь окончания";
    public const string RejectedBody = "Файл обновления не прошёл проверку подписи. Сообщите администратору.";

    public static string DownloadFailed(string reason) => "Не удалось скачать обновление: " + reason;

    public static string ToastTitle(OwnUpdateDecision d) =>
        !d.Mandatory ? $"{d.Version} — обновление Ralsavex" : $"{d.Version} — важное обновление Ralsavex";

    /// <summary>What's new, or the honest fallback when notes are absent/empty.</summary>
    public static string ToastBody(OwnUpdateDecision d)
    {
        // Trimming first means notes made only of whitespace count as absent and fall back to
        // ToastBodyWithoutNotes, the same path that null Notes takes.
        var notes = d.Notes?.Trim();
        if (string.IsNullOrEmpty(notes)) return ToastBodyWithoutNotes;
        return notes.Length > ToastNotesLimit ? notes[..ToastNotesLimit] : notes;
    }

    public static string DialogTitle(OwnUpdateDecision d) =>
        !d.Mandatory ? $"Доступна версия {d.Version}" : $"Важное обновление {d.Version}";

    /// <summary>
    /// Joins up to three blocks separated by blank lines: a mandatory notice, the trimmed notes
    /// when any remain, and a closing line that is always present. For an optional offer with empty
    /// notes, only the closing line is returned.
    /// </summary>
    public static string DialogText(OwnUpdateDecision d)
    {
        var notes = d.Notes?.Trim();
        return (d.Mandatory ? "Администратор сделал это обновление обязательным.\n\n" : "")
            + (string.IsNullOrEmpty(notes) ? "" : $"Что нового: {notes}\n\n")
            + "Ralsavex закроется, обновится и откроется снова.";
    }

    /// <summary>
    /// The busy wording overrides the mandatory/optional wording, so while busy both kinds of offer
    /// show the same item.
    /// </summary>
    public static string TrayItem(OwnUpdateDecision d, bool busy) => busy
        ? $"Обновление {d.Version} — после записи и обработки"
        : (!d.Mandatory ? $"⬆ Доступна версия {d.Version}…" : $"⬆ Важное обновление {d.Version}…");

    public static string StatusLine(OwnUpdateDecision d) =>
        !d.Mandatory ? $"Доступна версия {d.Version}" : $"Важное обновление: доступна версия {d.Version}";

    public static string WhatsNewTitle(string version) => $"Что нового в {version}";
    public static string RollbackButton(string version) => $"Откатить на {version}";
    public static string RollbackConfirmTitle(string version) => $"Откатить на {version}?";

    public static string RollbackConfirmText(string version, bool withdrawn) => withdrawn
        ? $"В текущей версии найдена ошибка. Ralsavex закроется и откроется в версии {version}."
        : $"Ralsavex закроется и откроется в версии {version}.";

    /// <summary>
    /// A null target means no rollback version is known, so the item names no version and has no
    /// ellipsis.
    /// </summary>
    public static string WithdrawnTrayItem(string? target) => target is null
        ? "⚠ Версия отозвана администратором"
        : $"⚠ Версия отозвана — откатить на {target}…";

    public static string BlockedTitle(string current) => $"В версии {current} найдена ошибка";

    public static string BlockedBody(string? target) => target is not null
        ? $"Рекомендуем вернуться к {target}."
        : "Рекомендуем дождаться исправления или обратиться к администратору.";

    public static string RolledBackTitle(string version) => $"Ralsavex возвращён к версии {version}";

    public static string RejectedTitle(string version, bool rollback) => rollback
        ? $"Откат на {version} не выполнен"
        : $"Обновление {version} не установлено";
}

/// <summary>The update-family toasts. Each names its cause.</summary>
public static class OwnUpdateToasts
{
    public const string UpdateTopic = "update";
    public const string RolledBackTopic = "update-rolled-back";
    public const string RejectedTopic = "update-rejected";
    public const string RollbackTopic = "rollback";

    /// <summary>
    /// Has two buttons: install, with action update-install, and a snooze bound to UpdateTopic;
    /// activating the toast itself uses open-settings. The Cause is computed from now, so a
    /// mandatory offer rebuilt in a later minute gets a distinct cause.
    /// </summary>
    public static InteractiveToastMessage Available(OwnUpdateDecision d, DateTimeOffset now) => new(
        OwnUpdateTexts.ToastTitle(d),
        OwnUpdateTexts.ToastBody(d),
        new[]
        {
            new ToastButton("Обновить", "update-install"),
            Snooze("Позже", UpdateTopic),
        },
        "open-settings",
        UpdateTopic)
    {
        Topic = UpdateTopic,
        Cause = OwnUpdateAnnouncePolicy.Cause(d, now),
    };

    /// <summary>
    /// When target is null, the toast has no buttons and no default action; otherwise it offers
    /// update-rollback and a snooze on RollbackTopic. The cause records both versions, using the
    /// literal none for a missing target, so a change of target yields a new cause.
    /// </summary>
    public static InteractiveToastMessage Blocked(string current, string? target) => new(
        OwnUpdateTexts.BlockedTitle(current),
        OwnUpdateTexts.BlockedBody(target),
        target is null
            ? Array.Empty<ToastButton>()
            : new[] { new ToastButton("Откатить", "update-rollback"), Snooze("Оставить", RollbackTopic) },
        null,
        RollbackTopic)
    {
        Topic = RollbackTopic,
        Cause = $"rollback:{current}:{target ?? "none"}",
    };

    public static ToastMessage RolledBack(string version) => new(
        OwnUpdateTexts.RolledBackTitle(version),
        OwnUpdateTexts.RolledBackBody,
        RolledBackTopic)
    {
        Topic = RolledBackTopic,
        Cause = $"update:rolled-back:{version}",
    };

    /// <summary>
    /// The cause includes the version but not the rollback flag, so a rejected update and a
    /// rejected rollback to the same version share one cause.
    /// </summary>
    public static ToastMessage Rejected(string version, bool rollback) => new(
        OwnUpdateTexts.RejectedTitle(version, rollback),
        OwnUpdateTexts.RejectedBody,
        RejectedTopic)
    {
        Topic = RejectedTopic,
        Cause = $"update:rejected:{version}",
    };

    /// <summary>
    /// Every snooze uses the action name snooze and passes its topic under the key topic, so the
    /// snooze handler can tell which toast family was deferred.
    /// </summary>
    private static ToastButton Snooze(string label, string topic) =>
        new(label, "snooze", new Dictionary<string, string> { ["topic"] = topic });
}
