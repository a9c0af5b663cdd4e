/*
 * Mini's own logic, driven through the classes Program.cs and App wire together: the one-time
 * move of the data folder, the model choice, the missing-model notice and the bounded host stop.
 * Nothing here touches a WPF type, so the tests run on Linux; temporary folders live under the
 * system temp path and are removed afterwards.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Ralsavex.Core.App;
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Storage;
using Ralsavex.Core.Transcription;

namespace PelbeRel.Tests;

/// <summary>Start, model choice, tray notices and exit: what Mini decides without Windows.</summary>
public sealed class MiniTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("pelberel-tests-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Migration_copies_the_known_files_and_never_overwrites_the_new_folder()
    {
        var legacy = Directory.CreateDirectory(Path.Combine(_dir, "PelbeRel")).FullName;
        var target = Directory.CreateDirectory(Path.Combine(_dir, "PelbeRel Data")).FullName;
        File.WriteAllText(Path.Combine(legacy, "settings.json"), "old settings");
        File.WriteAllText(Path.Combine(legacy, "settings.json.bak"), "old backup");
        File.WriteAllText(Path.Combine(legacy, "debug20240101_001.log"), "log");
        File.WriteAllText(Path.Combine(legacy, "notes.txt"), "not Mini's");
        File.WriteAllText(Path.Combine(target, "settings.json.bak"), "new backup");

        Assert.Equal(2, MiniDataFolderMigration.RunForProfile(BuildProfile.Production, _dir));

        Assert.Equal("old settings", File.ReadAllText(Path.Combine(target, "settings.json")));
        Assert.Equal("new backup", File.ReadAllText(Path.Combine(target, "settings.json.bak")));
        Assert.Equal("log", File.ReadAllText(Path.Combine(target, "debug20240101_001.log")));
        Assert.False(File.Exists(Path.Combine(target, "notes.txt")));
        Assert.Empty(Directory.GetFiles(target, "*.migration-*"));
        // A second start finds everything in place; another profile never reads the shared folder.
        Assert.Equal(0, MiniDataFolderMigration.RunForProfile(BuildProfile.Production, _dir));
        Assert.Equal(0, MiniDataFolderMigration.RunForProfile(BuildProfile.Staging, _dir));
    }

    [Fact]
    public async Task Models_refuse_a_model_that_is_not_ready_and_select_one_that_is()
    {
        // Parakeet's folder is looked up under the data folder: empty here, so nothing is downloaded.
        RalsavexPaths.UseDataDirForThisRun(_dir);
        var settings = new JsonSettingsStore(Options.Create(new SettingsStoreOptions
        {
            SettingsPath = Path.Combine(_dir, "settings.json"),
        }));
        await settings.LoadAsync(CancellationToken.None);
        settings.QueueUpdate(s => s with { DictationRecognitionEngine = GigaAmEnginePolicy.ParakeetV3Key });
        var gigaAm = GigaAmModelStatus.NotFound;
        using var models = new MiniModels(
            settings,
            new LocalModelInstaller(() => false, () => ""),
            () => false,
            () => gigaAm,
            () => GigaAmModelFault.Missing,
            () => Task.CompletedTask);
        var changes = 0;
        models.Changed += () => changes++;

        Assert.True(models.IsChoiceMissing);
        Assert.False(models.Select(LocalEngine.Parakeet3));
        Assert.False(models.Select(LocalEngine.GigaAmV3Onnx));
        Assert.Equal(LocalEngine.ParakeetV3, models.Choice);
        Assert.Equal(0, changes);

        gigaAm = GigaAmModelStatus.Found;
        Assert.True(models.Select(LocalEngine.GigaAmV3Onnx));

        Assert.Equal(LocalEngine.GigaAmV3Onnx, models.Choice);
        Assert.Equal(GigaAmEnginePolicy.GigaAmKey, settings.Current.DictationRecognitionEngine);
        Assert.False(models.IsChoiceMissing);
        Assert.Equal(1, changes);
        await settings.FlushAsync(CancellationToken.None);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task A_failed_dictation_becomes_the_model_needed_notice_when_the_model_is_missing(bool missing)
    {
        var notices = new MiniTrayNotifications(() => missing);
        var shown = new List<(string Title, string Body)>();
        notices.Attach((title, body, _) => shown.Add((title, body)), () => { });
        var needed = 0;
        notices.ModelNeeded += () => needed++;

        await notices.ShowInteractiveAsync(ToastTemplates.DictationRecognitionFailed(Path.Combine(_dir, "clip.wav")));

        var notice = Assert.Single(shown);
        Assert.Equal(missing ? MiniTrayNotifications.NoModelTitle : "Ralsavex — диктовка", notice.Title);
        Assert.Equal(missing, notice.Body == MiniTrayNotifications.NoModelBody);
        Assert.Equal(missing ? 1 : 0, needed);
    }

    [Fact]
    public async Task Bounded_host_shutdown_reports_a_timeout_and_a_clean_stop()
    {
        var errors = new List<Exception>();
        var hung = new FakeHost(new TaskCompletionSource().Task);
        var started = DateTime.UtcNow;

        Assert.False(await BoundedHostShutdown.StopAndDisposeAsync(hung, TimeSpan.FromMilliseconds(100), errors.Add));
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(3));
        Assert.False(hung.Disposed);

        var stopping = new FakeHost(Task.CompletedTask);
        Assert.True(await BoundedHostShutdown.StopAndDisposeAsync(stopping, TimeSpan.FromSeconds(5), errors.Add));
        Assert.True(stopping.Disposed);
        Assert.Empty(errors);
    }

    /// <summary>A host whose stop finishes when the given task does, whatever the token says.</summary>
    private sealed class FakeHost(Task stop) : IHost
    {
        public bool Disposed { get; private set; }

        public IServiceProvider Services => throw new NotSupportedException();

        public Task StartAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken = default) => stop;

        public void Dispose() => Disposed = true;
    }
}
