/*
 * The tray icon's texts (A10) for each state of the meeting coordinator, as TrayIconViewModel
 * asks TrayIconStatusFormatter for them: tooltip, status line and the main action item. The
 * whole strings are compared, so a change of wording must be mirrored here.
 */
using Ralsavex.App.Tray;
using Ralsavex.Core.Pipeline;

namespace Ralsavex.App.Tests.Tray;

public class TrayStatusTests
{
    [Theory]
    [InlineData(CoordinatorMode.Idle, true, 0, 0, "Ralsavex — готов", "Ralsavex", "Начать запись", true)]
    [InlineData(CoordinatorMode.Starting, true, 0, 0, "Ralsavex — Запись запускается…", "Запись запускается…", "Отменить запуск", true)]
    [InlineData(CoordinatorMode.Recording, true, 0, 3, "Ralsavex — идёт запись · 3 мин", "Идёт запись", "Остановить запись", true)]
    [InlineData(CoordinatorMode.Stopping, true, 0, 0, "Ralsavex — Запись останавливается…", "Запись останавливается…", "Сохраняем звук…", false)]
    [InlineData(CoordinatorMode.Processing, true, 2, 0, "Ralsavex — обработка", "Идёт обработка", "Начать запись", true)]
    [InlineData(CoordinatorMode.Error, true, 0, 0, "Ralsavex — ошибка · Нет доступа к микрофону", "Ralsavex — ошибка: Нет доступа к микрофону", "Повторить запись", true)]
    // Not paired: recording cannot be started from the tray ...
    [InlineData(CoordinatorMode.Idle, false, 0, 0, "Ralsavex — требуется привязка", "Ralsavex", "Начать запись", false)]
    // ... but a recording that runs can always be stopped.
    [InlineData(CoordinatorMode.Recording, false, 0, 0, "Ralsavex — идёт запись", "Идёт запись", "Остановить запись", true)]
    public void Each_coordinator_state_has_its_tray_texts(
        CoordinatorMode mode, bool paired, int pendingTasks, int minutes,
        string toolTip, string status, string action, bool actionEnabled)
    {
        var state = new CoordinatorState
        {
            Mode = mode,
            ErrorMessage = mode == CoordinatorMode.Error ? "Нет доступа к микрофону" : null,
        };

        var tray = TrayIconStatusFormatter.Format(paired, state, pendingTasks, TimeSpan.FromMinutes(minutes));

        Assert.Equal(toolTip, tray.ToolTip);
        Assert.Equal(status, tray.StatusItemHeader);
        Assert.Equal(action, tray.ActionItemHeader);
        Assert.Equal(actionEnabled, tray.ActionEnabled);
    }
}
