/*
 * The meeting pipeline wired as 003's Program.cs wires it (coordinator, queue, worker, transcript
 * persistence, recovery, server recognition, the local engines, storage, server client and the
 * notification center), over one temp folder. Fakes stand only at the OS seams: the WASAPI
 * capture (ScriptedCapture writes the two WAVs a recording leaves), the Media Foundation merger,
 * free disk space, the Windows credential API and the toast platform. The GigaAM model is a set
 * of files of the test's own making, accepted through GigaAmModel.UseTestHashes; the engine runs
 * over stubs/SherpaOnnx.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using NAudio.Wave;
using Ralsavex.Core.Audio;
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Pipeline;
using Ralsavex.Core.Recognition;
using Ralsavex.Core.Recovery;
using Ralsavex.Core.Server;
using Ralsavex.Core.Storage;
using Ralsavex.Core.Transcription;

namespace Ralsavex.Core.Tests.Pipeline;

/// <summary>GigaAmModel's test directory and hashes, and RecordingWorkload, are process-wide.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class PipelineCollection
{
    public const string Name = "Pipeline (process-wide model and workload state)";
}

internal sealed class PipelineHost : IAsyncDisposable
{
    private readonly List<IDisposable> _scopes = [];
    private ProcessingQueueWorker? _worker;

    private PipelineHost(string root) => Root = root;

    public string Root { get; }
    public string Recordings => Path.Combine(Root, "recordings");
    public string Data => Path.Combine(Root, "data");
    public string ModelDirectory => Path.Combine(Root, "gigaam-v3");
    public ServiceProvider Services { get; private set; } = null!;
    public ScriptedCapture Capture { get; } = new();
    public RecordingMerger Merger { get; } = new();
    public PipelineToasts Toasts { get; } = new();
    public FixedFreeSpace FreeSpace { get; } = new();
    public RecordingsOwnershipStore Ownership => (RecordingsOwnershipStore)Get<IRecordingsOwnershipStore>();

    public ProcessingQueue Queue => Get<ProcessingQueue>();
    public MeetingCoordinator Coordinator => Get<MeetingCoordinator>();

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <param name="withModel">False leaves the GigaAM folder empty: no local engine is installed.</param>
    /// <param name="serverUrl">The server in settings.json; a closed loopback port unless a test runs one.</param>
    /// <param name="serverRecognition">Whether that server said it recognises speech itself.</param>
    public static async Task<PipelineHost> StartAsync(bool withModel = true, string serverUrl = "http://127.0.0.1:9",
        bool serverRecognition = false)
    {
        var host = new PipelineHost(Path.Combine(Path.GetTempPath(), "ralsavex-pipeline-" + Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(host.Recordings);
        Directory.CreateDirectory(host.Data);
        Directory.CreateDirectory(host.ModelDirectory);
        host._scopes.Add(GigaAmModel.UseDirectoryForTests(host.ModelDirectory));
        host._scopes.Add(GigaAmModel.UseTestHashes(WriteModel(host.ModelDirectory, withModel)));

        var settingsPath = Path.Combine(host.Data, "settings.json");
        await File.WriteAllTextAsync(settingsPath, JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["serverUrl"] = serverUrl,
            ["recordingsFolder"] = host.Recordings,
            ["userName"] = "Анна",
            ["serverAsrByServer"] = new Dictionary<string, bool> { [serverUrl] = serverRecognition },
        }));

        var services = new ServiceCollection();
        services.AddLogging();
        // Program.cs, the parts of the recording and processing path.
        services.AddTransient<IPcmAudioPreparer, PcmAudioPreparer>();
        services.AddTransient<ISpeakerDiarizer, StubSpeakerDiarizer>();
        services.AddSingleton<IAudioCapture>(host.Capture);
        services.AddSingleton<ProcessingQueue>();
        services.AddSingleton<IProcessingQueue>(sp => sp.GetRequiredService<ProcessingQueue>());
        services.AddSingleton<IAudioMerger>(host.Merger);
        services.AddSingleton<ITranscriptPersistence, JsonTranscriptPersistence>();
        services.AddSingleton<IFreeSpaceProbe>(host.FreeSpace);
        services.AddSingleton<MeetingCoordinator>();
        services.AddSingleton<IMeetingCoordinator>(sp => sp.GetRequiredService<MeetingCoordinator>());
        services.AddRalsavexStorage();
        // AddAuditedLifecycle's ownership store, in the temp data folder.
        services.AddSingleton<IRecordingsOwnershipStore>(new RecordingsOwnershipStore(host.Data));
        services.AddHostedService<ProcessingQueueWorker>();
        services.AddRalsavexServerRecognition();
        services.AddRalsavexLocalGigaAm();
        services.AddRalsavexServerClient();
        services.AddSingleton<IToastPlatform>(host.Toasts);
        services.AddRalsavexNotificationCenter(Path.Combine(host.Data, "notifications.json"));
        services.AddRalsavexRecovery();
        services.AddSingleton<ILastFailureStore, InMemoryLastFailureStore>();
        // OS seams and the data folder.
        services.Replace(ServiceDescriptor.Singleton<IWindowsCredentialApi>(new Server.FakeCredentials()));
        services.Configure<SettingsStoreOptions>(o => o.SettingsPath = settingsPath);
        services.Replace(ServiceDescriptor.Singleton<ISqliteConnectionFactory>(
            new SqliteConnectionFactory(Path.Combine(host.Data, "ralsavex.db"))));
        host.Services = services.BuildServiceProvider();
        host.Capture.OwnershipStore = host.Ownership;

        // What StorageInitializer does at start, on the temp data folder.
        await host.Get<ISettingsStore>().LoadAsync(CancellationToken.None);
        await using (var connection = await host.Get<ISqliteConnectionFactory>().OpenConnectionAsync(CancellationToken.None))
            await SqliteSchema.InitializeAsync(connection, CancellationToken.None);
        host.Get<NotificationCenter>().EndStartupHold();
        host.Coordinator.UtcNow = () => host.Now;
        return host;
    }

    /// <summary>Puts the model files in place (a host started without them).</summary>
    public void InstallModel() => WriteModel(ModelDirectory, write: true);

    /// <summary>The coordinator's clock; tests move it to give a recording its length.</summary>
    public DateTime Now { get; set; } = new(2025, 3, 14, 9, 0, 0, DateTimeKind.Utc);

    /// <summary>Starts the hosted processing worker, as the host does at start.</summary>
    public Task StartWorkerAsync()
    {
        // The registration is AddHostedService<ProcessingQueueWorker>(); built the same way.
        _worker = ActivatorUtilities.CreateInstance<ProcessingQueueWorker>(Services);
        return _worker.StartAsync(CancellationToken.None);
    }

    /// <summary>A recording through the coordinator: start, <paramref name="length"/> of capture, stop.</summary>
    public async Task RecordAsync(TimeSpan length)
    {
        await Coordinator.StartRecordingAsync(RecordingStartSource.User, CancellationToken.None);
        Now += length;
        await Coordinator.StopRecordingAsync(RecordingStopReason.User, CancellationToken.None);
    }

    public async Task<int> PendingTranscriptsAsync() =>
        await Get<IPendingTranscriptQueue>().CountAsync(CancellationToken.None);

    public async ValueTask DisposeAsync()
    {
        if (_worker is not null) await _worker.StopAsync(CancellationToken.None);
        await Get<ISettingsStore>().FlushAsync(CancellationToken.None);
        await Services.DisposeAsync();
        foreach (var scope in Enumerable.Reverse(_scopes)) scope.Dispose();
        RecordingWorkload.IsRecording = false;
        try { Directory.Delete(Root, recursive: true); }
        catch (IOException) { }
    }

    /// <summary>The five model files and their manifest; returns the hashes they are accepted by.</summary>
    private static Dictionary<string, string> WriteModel(string directory, bool write)
    {
        var hashes = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var file in GigaAmModel.RequiredFiles)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes("test model file " + file);
            hashes[file] = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            if (write) File.WriteAllBytes(Path.Combine(directory, file), bytes);
        }
        if (write)
            File.WriteAllLines(Path.Combine(directory, "SHA256SUMS"), hashes.Select(pair => pair.Value + "  " + pair.Key));
        return hashes;
    }
}

/// <summary>Test audio: tone bursts (speech for the energy VAD of the stand-in) and silence.</summary>
internal static class TestAudio
{
    /// <summary>Writes a 48 kHz 16-bit WAV; each span is (seconds, tone on).</summary>
    public static void Write(string path, int channels, params (double Seconds, bool Tone)[] spans)
    {
        using var writer = new WaveFileWriter(path, new WaveFormat(48_000, 16, channels));
        var n = 0;
        foreach (var (seconds, tone) in spans)
        {
            for (var i = 0; i < (int)(seconds * 48_000); i++, n++)
            {
                var value = tone ? (float)(0.3 * Math.Sin(2 * Math.PI * 440 * n / 48_000)) : 0f;
                for (var c = 0; c < channels; c++) writer.WriteSample(value);
            }
        }
    }

    /// <summary>A meeting's two tracks: the microphone speaks twice, the other side once.</summary>
    public static void WriteMeeting(string micPath, string systemPath)
    {
        Write(micPath, 1, (0.5, false), (1.5, true), (1.0, false), (1.0, true), (0.5, false));
        Write(systemPath, 2, (1.0, false), (2.0, true), (1.5, false));
    }
}

/// <summary>
/// The WASAPI seam: a recording is the pair of WAVs it leaves in the recordings folder, tracked at
/// the stop under <see cref="Ownership"/> as the real capture tracks them. Start and stop can be
/// made to fail, and a capture failure can be raised as the real capture raises it.
/// </summary>
internal sealed class ScriptedCapture : IAudioCapture
{
    private (string Mic, string System)? _paths;

    public string Folder { get; set; } = "";
    public string Timestamp { get; set; } = "20250314_090000";
    public Exception? StartFailure { get; set; }
    public Exception? StopFailure { get; set; }
    public List<bool> PauseCalls { get; } = [];
    public CaptureOwnershipContext? Ownership { get; set; }
    public IRecordingsOwnershipStore? OwnershipStore { get; set; }

    public bool IsRecording => _paths is not null;
    public CaptureOwnershipContext? OwnershipContext => Ownership;
    public event EventHandler<AudioCaptureFailedEventArgs>? Failed;

    public Task StartAsync(CancellationToken ct)
    {
        if (StartFailure is { } failure) throw failure;
        var stem = Path.Combine(Folder, "recording_" + Timestamp);
        _paths = (stem + "_mic.wav", stem + "_system.wav");
        TestAudio.WriteMeeting(_paths.Value.Mic, _paths.Value.System);
        return Task.CompletedTask;
    }

    public async Task<(string MicPath, string SysPath)> StopAsync(CancellationToken ct)
    {
        if (StopFailure is { } failure)
        {
            StopFailure = null;
            throw failure;
        }
        var paths = _paths ?? throw new InvalidOperationException("Not recording");
        _paths = null;
        await CaptureOwnershipContext.TrackAsync(OwnershipStore, Ownership, paths.Mic, paths.System);
        return paths;
    }

    public void SetPaused(bool paused) => PauseCalls.Add(paused);

    public void Fail(Exception original, Exception recovery) =>
        Failed?.Invoke(this, new AudioCaptureFailedEventArgs(original, recovery));
}

/// <summary>The Media Foundation seam: records what it was asked to merge and leaves a file there.</summary>
internal sealed class RecordingMerger : IAudioMerger
{
    public List<string> Outputs { get; } = [];

    public Task MergeAsync(string micPath, string systemPath, string outputPath, CancellationToken ct)
    {
        lock (Outputs) Outputs.Add(outputPath);
        File.WriteAllText(outputPath, "m4a");
        return Task.CompletedTask;
    }
}

internal sealed class FixedFreeSpace : IFreeSpaceProbe
{
    public long? Bytes { get; set; } = 100L * 1024 * 1024 * 1024;

    public long? AvailableBytes() => Bytes;
}

/// <summary>The toast platform seam: every toast the notification center lets through.</summary>
internal sealed class PipelineToasts : IToastPlatform
{
    private readonly List<ToastMessage> _shown = [];
    private readonly List<InteractiveToastMessage> _interactive = [];

    public IReadOnlyList<ToastMessage> Shown
    {
        get { lock (_shown) return _shown.ToList(); }
    }

    public IReadOnlyList<InteractiveToastMessage> Interactive
    {
        get { lock (_shown) return _interactive.ToList(); }
    }

    public void Show(ToastMessage message, string tag, bool popup)
    {
        lock (_shown) _shown.Add(message);
    }

    public void ShowInteractive(InteractiveToastMessage message, string tag, bool popup)
    {
        lock (_shown) _interactive.Add(message);
    }

    public void Remove(string tag, string? group) { }

    public IReadOnlyList<DeliveredToast> GetDelivered() => [];
}
