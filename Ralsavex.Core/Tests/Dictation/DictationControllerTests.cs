/*
 * Drives DictationController's clip drain as the programs run it: a recorded clip is queued, the
 * transcriber recognizes it, the text is cleaned, delivered into the window captured at key-down,
 * kept in history and the clip deleted; a clip left by an earlier run is recognized into history
 * only, and only by the program that runs dictation (DictationBootstrapper's start). The hook and
 * the recorder are the real classes (they touch no Windows API until started); only the
 * transcriber, the text delivery, the target probe and the cues are fakes. Clips live in a temp
 * folder removed on dispose.
 */
using NAudio.Wave;
using Ralsavex.Core.App;
using Ralsavex.Core.Dictation;
using Ralsavex.Core.Storage;
using Ralsavex.Core.Transcription;

namespace Ralsavex.Core.Tests.Dictation;

// Runs alone: one test sets the process-wide data folder and interactive-instance policy.
[Collection(Pipeline.PipelineCollection.Name)]
public sealed class DictationControllerTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "ralsavex-dictation-" + Guid.NewGuid().ToString("N"));
    private readonly FakeTranscriber _transcriber = new();
    private readonly FakeDelivery _delivery = new();
    private readonly FakeCues _cues = new();
    private readonly MemorySettings _settings = new(new RalsavexSettings { DictationEnabled = true });
    private readonly DictationController _controller;

    public DictationControllerTests()
    {
        Directory.CreateDirectory(_dir);
        _controller = new DictationController(
            _transcriber, _settings,
            new DictationKeyboardHook(), new DictationRecorder(null, null, _dir),
            cues: _cues, targetProbe: new FixedProbe(), delivery: _delivery);
    }

    public void Dispose()
    {
        _controller.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task A_drained_clip_is_cleaned_delivered_into_its_window_kept_in_history_and_deleted()
    {
        _transcriber.Segments = ["э-э привет,", "github"];
        var clip = WriteClip("clip-1.wav", DateTime.UtcNow);

        _controller.EnqueueClip(clip, targetWindow: 42);
        Assert.True(await _controller.WaitForPendingDictationsAsync(TimeSpan.FromSeconds(10)));

        var (text, target) = Assert.Single(_delivery.Calls);
        // The filler goes, the brand gets its spelling, the first letter is raised.
        Assert.Equal("Привет, GitHub", text);
        Assert.Equal(42, target.Window);
        Assert.Equal(["Привет, GitHub"], _controller.History.Snapshot());
        Assert.False(File.Exists(clip));
        Assert.Equal([DictationCue.Inserted], _cues.Played);
    }

    [Theory]
    // Not delivered: the text waits in history and the clip is kept for another try.
    [InlineData(DictationDeliveryMode.CopyOnly, true, true, DictationCue.Error)]
    // A password field: nothing is kept, neither the text nor the audio.
    [InlineData(DictationDeliveryMode.Blocked, false, false, null)]
    public async Task A_clip_not_delivered_keeps_its_audio_unless_the_target_was_a_password_field(
        DictationDeliveryMode mode, bool inHistory, bool clipKept, DictationCue? cue)
    {
        _transcriber.Segments = ["текст"];
        _delivery.Result = new DictationInsertResult(mode, false, DictationDeliveryReason.ClipboardUnavailable);
        var clip = WriteClip("clip-2.wav", DateTime.UtcNow);

        _controller.EnqueueClip(clip, targetWindow: 42);
        Assert.True(await _controller.WaitForPendingDictationsAsync(TimeSpan.FromSeconds(10)));

        Assert.Equal(inHistory, _controller.History.Snapshot().Contains("Текст"));
        Assert.Equal(clipKept, File.Exists(clip));
        Assert.Equal(cue is { } c ? new[] { c } : [], _cues.Played);
    }

    [Fact]
    public async Task A_clip_left_by_an_earlier_run_is_recognized_into_history_and_an_expired_one_removed()
    {
        _transcriber.Segments = ["оставшийся текст"];
        var leftover = WriteClip("clip-left.wav", DateTime.UtcNow.AddMinutes(-10));
        var expired = WriteClip("clip-old.wav", DateTime.UtcNow.AddHours(-25));

        Assert.Equal(1, _controller.RecoverLeftoverClips(_dir, DateTime.UtcNow, recognise: true));
        Assert.True(await _controller.WaitForPendingDictationsAsync(TimeSpan.FromSeconds(10)));

        Assert.Equal(["Оставшийся текст"], _controller.History.Snapshot());
        // Nothing is typed anywhere: the window it was meant for is long gone.
        Assert.Empty(_delivery.Calls);
        Assert.Empty(_cues.Played);
        Assert.False(File.Exists(leftover));
        Assert.False(File.Exists(expired));
        Assert.Equal(1, _transcriber.Calls);
    }

    [Fact]
    public async Task A_program_started_while_the_other_build_holds_the_keys_leaves_the_left_over_clips_alone()
    {
        // Mini's Program.cs, when the full app holds the keys; the saved switch still says on.
        InteractiveInstancePolicy.AllowBackgroundCapture = false;
        RalsavexPaths.UseDataDirForThisRun(_dir);
        try
        {
            Directory.CreateDirectory(DictationRecorder.ClipsDir);
            var leftover = WriteClip(Path.Combine("dictation", "clip-left.wav"), DateTime.UtcNow.AddMinutes(-10));
            var expired = WriteClip(Path.Combine("dictation", "clip-old.wav"), DateTime.UtcNow.AddHours(-25));

            await new DictationBootstrapper(_controller, _settings).StartAsync(CancellationToken.None);

            // The sweep runs off the start path; the expired clip goes in every program.
            Assert.True(await Server.ServerTestHost.EventuallyAsync(() => !File.Exists(expired)));
            await Task.Delay(250);
            Assert.True(await _controller.WaitForPendingDictationsAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal(0, _transcriber.Calls);
            Assert.True(File.Exists(leftover));
        }
        finally
        {
            InteractiveInstancePolicy.AllowBackgroundCapture = true;
            RalsavexPaths.UseDataDirForThisRun(null!);
        }
    }

    private string WriteClip(string name, DateTime writtenUtc)
    {
        var path = Path.Combine(_dir, name);
        using (var writer = new WaveFileWriter(path, new WaveFormat(16000, 16, 1)))
        {
            for (var i = 0; i < 16000; i++) writer.WriteSample((float)Math.Sin(i * 0.1) * 0.3f);
        }
        File.SetLastWriteTimeUtc(path, writtenUtc);
        return path;
    }

    private sealed class FakeTranscriber : IWhisperTranscriber
    {
        public string[] Segments { get; set; } = [];
        public int Calls;

        public Task<IReadOnlyList<TranscriptSegment>> TranscribeAsync(
            string wavPath, string language, string speaker, IProgress<double> progress, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Calls);
            return Task.FromResult<IReadOnlyList<TranscriptSegment>>(
                [.. Segments.Select((text, i) => new TranscriptSegment(i, i + 1, speaker, text))]);
        }
    }

    private sealed class FakeDelivery : IDictationTextDelivery
    {
        public DictationInsertResult Result { get; set; } = new(DictationDeliveryMode.Insert, true);
        public List<(string Text, DictationTarget Target)> Calls { get; } = [];

        public DictationInsertResult Insert(string text, DictationTarget expected, IDictationTargetProbe probe, bool keepOnClipboard)
        {
            Calls.Add((text, expected));
            return Result;
        }
    }

    private sealed class FixedProbe : IDictationTargetProbe
    {
        public DictationTarget CaptureTarget() => new(42, 7);
    }

    private sealed class FakeCues : IDictationCues
    {
        public List<DictationCue> Played { get; } = [];

        public void Play(DictationCue cue)
        {
            lock (Played) Played.Add(cue);
        }
    }
}

/// <summary>Settings held in memory: what the tests set is what the code reads.</summary>
internal sealed class MemorySettings(RalsavexSettings settings) : ISettingsStore
{
    public RalsavexSettings Current { get; private set; } = settings;

    public Task<RalsavexSettings> LoadAsync(CancellationToken cancellationToken) => Task.FromResult(Current);

    public Task SaveAsync(RalsavexSettings settings, CancellationToken cancellationToken)
    {
        Current = settings;
        return Task.CompletedTask;
    }

    public void QueueSave(RalsavexSettings settings) => Current = settings;

    public Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
