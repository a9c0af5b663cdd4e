namespace Ralsavex.Core.Recognition;

using Audio;
using Detection;
using Microsoft.Extensions.Logging;
using Polling;
using Recovery;
using Storage;
using Updates;

/// <summary>
/// The audio-upload outbox behind the assess worker: the server inbox has its own
/// dead-letter source, and an audio upload that gave up needs a number and a "Retry"
/// button too. Refresh counts the sidecars with DeadLetteredUtc; RetryAll puts the
/// parked pairs back into the queue.
/// </summary>
public sealed class AudioDeadLetterSource : IDeadLetterSource
{
    private readonly IClock _clock;
    private readonly ILogger<AudioDeadLetterSource> _log;
    private readonly string? _recordingsDirOverride;
    private readonly ISettingsStore? _settings;
    private readonly IRecordingsOwnershipStore? _ownership;
    private int _count;

    /// <summary>
    /// Resolved on every access so a change of the recordings folder in settings is picked up
    /// without rebuilding the source.
    /// </summary>
    private string _recordingsDir => _recordingsDirOverride ?? (_settings is null
        ? AudioConstants.RecordingsDirectory
        : RecordingsFolderPolicy.Resolve(_settings.Current));

    /// <summary>
    /// Production: reports under the user's chosen recordings root, or the default
    /// recordings directory when no settings are given.
    /// </summary>
    public AudioDeadLetterSource(IClock clock, ILogger<AudioDeadLetterSource> log, ISettingsStore? settings = null, IRecordingsOwnershipStore? ownership = null)
        : this(clock, log, null)
    {
        _settings = settings;
        _ownership = ownership;
    }

    /// <summary>
    /// Explicit recordings directory (tests): only ever sees the sidecars under it.
    /// </summary>
    internal AudioDeadLetterSource(IClock clock, ILogger<AudioDeadLetterSource> log, string? recordingsDir)
    {
        _clock = clock;
        _log = log;
        _recordingsDirOverride = recordingsDir;
    }

    /// <summary>
    /// Volatile read because SetCount may run on another thread.
    /// </summary>
    public int Count => Volatile.Read(ref _count);

    public event EventHandler? Changed;

    public Task RefreshAsync(CancellationToken cancellationToken)
    {
        SetCount(Parked().Count);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Frees every parked audio pair back into the queue and returns how many were
    /// revived. Audio the user cancelled stays parked, as anywhere else; nothing is
    /// revived while an update holds the maintenance gate.
    /// </summary>
    public async Task<int> RetryAllAsync(CancellationToken cancellationToken)
    {
        // Returns null while an update holds the gate; then nothing is revived and 0 is reported.
        using var activity = UpdateMaintenanceGate.TryEnterActivity();
        if (activity is null)
        {
            return 0;
        }

        var revived = 0;
        foreach (var (path, state) in Parked())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Checked again after the ownership calls below, since cancellation can land while
            // they are awaited.
            if (RecordingCancellation.IsCancelled(state.RawMicPath))
            {
                continue;
            }

            try
            {
                var current = _ownership is null
                    ? state
                    : await ServerRecognitionUploader.PreservePrivateOwnershipAsync(_ownership, _recordingsDir, state, cancellationToken)
                        .ConfigureAwait(false);
                if (_ownership is not null && current.OwnershipContext is { } ownership)
                {
                    await ServerRecognitionUploader.VerifyOwnershipAsync(_ownership, ownership, current, cancellationToken)
                        .ConfigureAwait(false);
                }

                if (RecordingCancellation.IsCancelled(current.RawMicPath))
                {
                    continue;
                }

                var now = _clock.UtcNow;
                // Clearing the dead-letter fields and setting NextAttemptUtc to now makes the
                // uploader pick the pair up at once with a fresh retry budget.
                ServerRecognitionUploader.WriteFile(path, current with
                {
                    DeadLetteredUtc = null,
                    DeadLetterReason = null,
                    GivenUpUtc = null,
                    RetryCount = 0,
                    NextAttemptUtc = now,
                    UpdatedUtc = now,
                });
                if (_ownership is not null && current.OwnershipContext is { } enrolledOwnership)
                {
                    await _ownership.TrackAsync(enrolledOwnership.RecordingsRoot,
                            Path.GetRelativePath(enrolledOwnership.RecordingsRoot, path),
                            enrolledOwnership.Owner.ServerOrigin == string.Empty ? "private_capture" : "capture",
                            enrolledOwnership.Owner, cancellationToken)
                        .ConfigureAwait(false);
                }

                revived++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log.LogWarning(ex, "Could not put the parked audio {File} back into the queue", Path.GetFileName(path));
            }
        }

        // Recounted from disk rather than decremented, since files may have changed during the
        // loop.
        SetCount(Parked().Count);
        return revived;
    }

    internal void NoteChanged()
    {
        try
        {
            // Any failure is swallowed: a count refresh must never break the caller that reported
            // the change.
            SetCount(Parked().Count);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Could not count the parked audio uploads");
        }
    }

    private List<(string Path, AudioUploadState State)> Parked()
    {
        var parked = new List<(string, AudioUploadState)>();
        foreach (var path in ServerRecognitionUploader.EnumerateSidecarFiles(_recordingsDir, _log))
        {
            var state = ServerRecognitionUploader.TryRead(path);
            // Cancelled audio is excluded so it neither shows in the count nor gets retried.
            if (state is not null && state.DeadLetteredUtc.HasValue &&
                !RecordingCancellation.IsCancelled(state.RawMicPath))
            {
                parked.Add((path, state));
            }
        }

        return parked;
    }

    private void SetCount(int count)
    {
        // Changed fires only when the count actually moves.
        if (Interlocked.Exchange(ref _count, count) != count)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
