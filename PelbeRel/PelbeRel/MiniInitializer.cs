/*
 * At host start, creates the data folder and detects a first run by the missing settings file. It
 * then loads settings and, on a first run, queues a save with dictation enabled.
 */
using Ralsavex.Core.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;

namespace PelbeRel;

/// <summary>
/// First-run initialization for Mini: dictation on by default, settings file created.
/// </summary>
public sealed class MiniInitializer : IHostedService
{
    private readonly ISettingsStore _settings;
    private readonly ILogger<MiniInitializer> _log;

    /// <summary>
    /// Static and false until StartAsync runs; afterwards it reports whether settings.json was
    /// absent at startup.
    /// </summary>
    public static bool IsFirstRun { get; private set; }

    public MiniInitializer(ISettingsStore settings, ILogger<MiniInitializer> log)
    {
        _settings = settings;
        _log = log;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        MiniPaths.EnsureDirectories();
        // Checked before LoadAsync, so it reflects the disk as found, not anything the load does.
        IsFirstRun = !File.Exists(MiniPaths.SettingsPath);

        var current = await _settings.LoadAsync(cancellationToken).ConfigureAwait(false);
        if (IsFirstRun)
        {
            // The record copy changes only DictationEnabled and keeps every other loaded value.
            _settings.QueueSave(current with { DictationEnabled = true });
            _log.LogInformation("First run — dictation enabled by default");
        }

        _log.LogInformation("Mini settings loaded from {Path}", MiniPaths.SettingsPath);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
