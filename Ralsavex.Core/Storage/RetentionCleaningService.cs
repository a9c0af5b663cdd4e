/*
 * Runs retention cleanup once at start and then once a day until the host stops. Each round reads
 * the current settings and resolves the recordings root. For a root other than the default
 * recordings folder, deletion is limited to files the ownership store lists for this profile, and
 * each file is checked against its recorded hash right before it is deleted. Unreadable folders
 * are gathered into one warning; any other error in a round is logged, and the loop waits for the
 * next day.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Ralsavex.Core.Storage;

public sealed class RetentionCleaningService : BackgroundService
{
    private readonly ISettingsStore _settings;
    private readonly ILogger<RetentionCleaningService> _log;
    private readonly IRecordingsOwnershipStore? _ownership;
    private readonly string? _profilePrefix;

    public RetentionCleaningService(
        ISettingsStore settings, ILogger<RetentionCleaningService> log,
        IRecordingsOwnershipStore? ownership = null, string? profilePrefix = null)
    { _settings = settings; _log = log; _ownership = ownership; _profilePrefix = profilePrefix; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        do
        {
            try
            {
                // A null activity skips the round; a non-null one is held until the round ends.
                using var activity = Ralsavex.Core.Updates.UpdateMaintenanceGate.TryEnterActivity();
                if (activity is not null)
                {
                    var cfg = _settings.Current;
                    var root = RecordingsFolderPolicy.Resolve(cfg);
                    IReadOnlySet<string>? allowed = null;
                    Func<string, bool>? deletionProof = null;
                    // The default folder is cleaned without ownership limits; any other root needs
                    // ownership proof.
                    if (!RecordingPathSafety.SamePath(root, RalsavexPaths.RecordingsDir))
                    {
                        if (_ownership is null || string.IsNullOrWhiteSpace(_profilePrefix))
                        {
                            // An empty set owns nothing, so Clean deletes no file under this root.
                            allowed = new HashSet<string>(); // legacy fallback is always denied for external roots
                        }
                        else
                        {
                            var owned = await _ownership.EnumerateOwnedAsync(
                                root, _profilePrefix!, stoppingToken).ConfigureAwait(false);
                            // Only capture entries are kept, keyed by the normalized path confined
                            // to the root. A duplicate key makes ToDictionary throw, which ends
                            // the round in the catch below.
                            var hashes = owned
                                .Where(e => e.Kind is "capture" or "private_capture")
                                .ToDictionary(e => RecordingPathSafety.Normalize(
                                    RecordingPathSafety.Confine(root, e.RelativePath)), e => e.Sha256, StringComparer.Ordinal);
                            allowed = hashes.Keys.ToHashSet(StringComparer.Ordinal);
                            // Approves only a known path whose recorded hash still matches when
                            // the delete is about to happen.
                            deletionProof = path => hashes.TryGetValue(
                                RecordingPathSafety.Normalize(path), out var hash) &&
                                RecordingCleanupProof.Matches(root, path, hash);
                        }
                    }
                    // Case-insensitive, so a folder reported twice is counted once; the warning
                    // names at most five.
                    var skipped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    RetentionCleaner.Clean(root, cfg.AudioRetentionDays, DateTime.UtcNow, cfg.KeepAudioAfterProcessing,
                        allowed, deletionProof, folder => skipped.Add(folder));
                    if (skipped.Count > 0)
                        _log.LogWarning(
                            "Recording retention: {Count} folder(s) could not be read and were left alone ({Folders}); the rest was cleaned",
                            skipped.Count, string.Join(", ", skipped.Take(5).Select(Path.GetFileName)));
                }
            }
            catch (Exception ex) { _log.LogWarning(ex, "Recording retention cleanup skipped"); }
            // This wait sits outside the try, so cancellation during it throws and ends the loop
            // instead of being logged.
            await Task.Delay(TimeSpan.FromDays(1), stoppingToken).ConfigureAwait(false);
        }
        while (!stoppingToken.IsCancellationRequested);
    }
}
