/*
 * The notice rules: a failed recording start is stored as a start failure (the tray's last-failure
 * line tells it from a failed recording) and shown at once, a missing model with the prompt that
 * carries the missing-model cause (so it is withdrawn once the model is ready); and the notice that
 * a call ended while a recording started by hand goes on pops up at once, during the call and the
 * recording. The real NotificationCenter runs over a recording toast platform.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Tests.Server;
using Ralsavex.Core.Transcription;

namespace Ralsavex.Core.Tests.Notifications;

public sealed class NotificationRulesTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "ralsavex-notify-" + Guid.NewGuid().ToString("N"));
    private readonly ShownToasts _platform = new();
    private readonly NotificationCenter _center;

    public NotificationRulesTests()
    {
        Directory.CreateDirectory(_folder);
        // Still in its start-up hold: only what may skip the holds reaches the platform.
        _center = new NotificationCenter(_platform, new JsonNotificationStateStore(Path.Combine(_folder, "notifications.json")),
            new MovableClock(), NullLogger<NotificationCenter>.Instance);
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Theory]
    [InlineData(false, "recording:start-failed")]
    [InlineData(true, NotificationTopics.ModelMissingCause)]
    public async Task A_failed_recording_start_is_stored_as_one_and_shown_at_once(bool modelMissing, string cause)
    {
        var failures = new InMemoryLastFailureStore();
        Exception error = modelMissing ? new GigaAmModelMissingException() : new IOException("Устройство занято");

        // With an exception the coordinator is not asked.
        await RecordingStartFailure.ReportAsync(null!, _center, error, failures);

        Assert.Equal(LastFailureKind.RecordingStart, failures.Get()!.Kind);
        Assert.True(await ServerTestHost.EventuallyAsync(() => _platform.Causes.Contains(cause)));
    }

    [Fact]
    public async Task A_recording_left_running_after_its_call_pops_up_at_once_during_the_recording()
    {
        _center.SetActivity(callActive: true, recording: true);

        await _center.ShowAsync(ToastTemplates.CallEndedRecordingContinues());

        Assert.True(await ServerTestHost.EventuallyAsync(() => _platform.Popups.Contains(NotificationTopics.CallEndedRecordingContinues)));
    }

    private sealed class ShownToasts : IToastPlatform
    {
        private readonly List<(string? Cause, bool Popup)> _shown = [];

        public IReadOnlyList<string?> Causes { get { lock (_shown) return _shown.Select(s => s.Cause).ToList(); } }

        public IReadOnlyList<string?> Popups { get { lock (_shown) return _shown.Where(s => s.Popup).Select(s => s.Cause).ToList(); } }

        public void Show(ToastMessage message, string tag, bool popup) { lock (_shown) _shown.Add((message.Cause, popup)); }

        public void ShowInteractive(InteractiveToastMessage message, string tag, bool popup) { lock (_shown) _shown.Add((message.Cause, popup)); }

        public void Remove(string tag, string? group) { }

        public IReadOnlyList<DeliveredToast> GetDelivered() => [];
    }
}
