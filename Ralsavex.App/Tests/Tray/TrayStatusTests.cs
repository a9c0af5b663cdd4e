/*
 * The tray icon's texts for each state of the meeting coordinator, as TrayIconViewModel
 * asks TrayIconStatusFormatter for them: tooltip, status line and the main action item. The
 * whole strings are compared, so a change of wording must be mirrored here. A disposed
 * TrayIconViewModel repaints nothing, even for a coordinator change queued before Dispose.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Ralsavex.App.Onboarding;
using Ralsavex.App.Tests.Fakes;
using Ralsavex.App.Tray;
using Ralsavex.Core.Pipeline;
using Ralsavex.Core.Server;
using Ralsavex.Core.Tests.Server;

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

    [Fact]
    public async Task A_recording_change_queued_before_dispose_changes_nothing_afterwards()
    {
        await using var host = await ServerTestHost.StartAsync();
        var meeting = new FakeMeetingCoordinator();
        var ui = new QueuedUiDispatcher();
        var tray = new TrayIconViewModel(meeting, new ProcessingQueue(), host.Get<IDeviceTokenStore>(),
            ui, NullLogger<TrayIconViewModel>.Instance);
        var changes = 0;
        tray.StateChanged += (_, _) => changes++;
        await meeting.StartRecordingAsync(CancellationToken.None);

        tray.Dispose();
        ui.RunQueued();

        Assert.Equal(0, changes);
    }

    private sealed class QueuedUiDispatcher : IUiDispatcher
    {
        private readonly List<Action> _queued = [];
        public Task InvokeAsync(Action action) { _queued.Add(action); return Task.CompletedTask; }
        public void RunQueued() => _queued.ForEach(a => a());
    }
}
