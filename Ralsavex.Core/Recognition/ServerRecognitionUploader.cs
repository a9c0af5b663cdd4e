/*
 * Server recognition: a recording whose route is the server is prepared as 16 kHz upload copies,
 * journalled next to it in `recording_<timestamp>_audio_upload.json` (AudioUploadState) and sent
 * to the server, which announces the finished transcript through the poll. A failed send stays in
 * the journal with a backoff and is retried by DrainAsync after each poll; after the attempt cap it
 * waits for the next start of the app, and a final refusal parks it as a dead letter
 * (AudioDeadLetterSource, "Retry send"). A licence refusal holds the whole queue without spending
 * attempts, like the transcript drain.
 */
using System.Net;
using System.Text.Json;
using Ralsavex.Core.App;
using Ralsavex.Core.Audio;
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Pipeline;
using Ralsavex.Core.Polling;
using Ralsavex.Core.Recovery;
using Ralsavex.Core.Server;
using Ralsavex.Core.Storage;
using Ralsavex.Core.Transcription;
using Ralsavex.Core.Updates;
using Microsoft.Extensions.Logging;

namespace Ralsavex.Core.Recognition;

/// <summary>Uploads server-routed recordings and retries the ones that are still waiting.</summary>
public sealed class ServerRecognitionUploader : IServerRecognitionUploader
{
    /// <summary>The journal file suffix next to the recording.</summary>
    public const string SidecarSuffix = "_audio_upload.json";

    /// <summary>Failed sends after which a journal waits for the next start of the app.</summary>
    public const int AttemptsBeforeGivingUp = TranscriptRetryPolicy.AttemptsBeforeDeferral;

    /// <summary>Journals larger than this are not read.</summary>
    private const long MaxSidecarBytes = 64 * 1024;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    private readonly IServerClient _server;
    private readonly IPcmAudioPreparer _preparer;
    private readonly ILicenseGate _license;
    private readonly IToastNotificationService _toast;
    private readonly IClock _clock;
    private readonly ILogger<ServerRecognitionUploader> _log;
    private readonly ISettingsStore? _settings;
    private readonly IServerEndpointProvider? _endpoint;
    private readonly IRecordingsOwnershipStore? _ownership;
    private readonly AudioDeadLetterSource? _deadLetters;
    private readonly IUploadActivity? _activity;

    /// <summary>One send at a time: the drains of successive polls share the journals.</summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);

    /// <summary>A journal given up before this moment is tried again (once per start).</summary>
    private readonly DateTimeOffset _startedUtc;

    public ServerRecognitionUploader(
        IServerClient server,
        IPcmAudioPreparer preparer,
        ILicenseGate license,
        IToastNotificationService toast,
        IClock clock,
        ILogger<ServerRecognitionUploader> log,
        ISettingsStore? settings = null,
        IServerEndpointProvider? endpoint = null,
        IRecordingsOwnershipStore? ownership = null,
        AudioDeadLetterSource? deadLetters = null,
        IUploadActivity? activity = null)
    {
        _server = server;
        _preparer = preparer;
        _license = license;
        _toast = toast;
        _clock = clock;
        _log = log;
        _settings = settings;
        _endpoint = endpoint;
        _ownership = ownership;
        _deadLetters = deadLetters;
        _activity = activity;
        _startedUtc = clock.UtcNow;
    }

    /// <summary>Resolved on every access, so a change of the recordings folder applies at once.</summary>
    private string RecordingsDir => _settings is null
        ? AudioConstants.RecordingsDirectory
        : RecordingsFolderPolicy.Resolve(_settings.Current);

    /// <summary>A journal that a drain would still try this session.</summary>
    public bool HasPending => Journals().Any(j => IsWaiting(j.State));

    /// <summary>Journals written while no server was known; they wait until the user adopts them.</summary>
    public int CountUnknownServerOrigin() => Journals().Count(j => j.State.ServerUrl is null);

    /// <summary>Assigns the journals without a server to <paramref name="serverUrl"/>; returns how many.</summary>
    public int AdoptUnknownServerOrigin(string serverUrl)
    {
        var origin = ServerOrigin.Normalize(serverUrl)
            ?? throw new ArgumentException("Invalid server origin.", nameof(serverUrl));
        var adopted = 0;
        foreach (var (path, state) in Journals().Where(j => j.State.ServerUrl is null))
        {
            WriteFile(path, state with { ServerUrl = origin, NextAttemptUtc = _clock.UtcNow, UpdatedUtc = _clock.UtcNow });
            adopted++;
        }
        return adopted;
    }

    /// <summary>
    /// Prepares the 16 kHz upload copies and journals them next to the recording; the poll's drain
    /// sends them.
    /// </summary>
    public async Task ProcessAsync(ProcessingJob job, CancellationToken cancellationToken)
    {
        var sidecars = RecordingSidecars.ForMicPath(job.MicPath)
            ?? throw new InvalidDataException("The recording's files do not follow the recording_<timestamp>_mic.wav scheme.");
        var micUpload = await _preparer.PrepareAsync(job.MicPath, cancellationToken).ConfigureAwait(false);
        var systemUpload = ProcessingQueueWorker.HasAudio(job.SystemPath)
            ? await _preparer.PrepareAsync(job.SystemPath, cancellationToken).ConfigureAwait(false)
            : "";
        var now = _clock.UtcNow;
        var state = new AudioUploadState(
            job.Id.ToString("D"),
            micUpload,
            systemUpload,
            job.MicPath,
            job.SystemPath,
            (int)Math.Round(job.Duration.TotalSeconds),
            job.Language,
            RetryCount: 0,
            NextAttemptUtc: now,
            UpdatedUtc: now,
            ServerUrl: sidecars.TryReadServerUrl() ?? (_endpoint is null ? null : ServerOrigin.Current(_endpoint)),
            OwnershipContext: job.OwnershipContext);
        WriteFile(sidecars.AudioUploadPath, state);
        await CaptureOwnershipContext.TrackAsync(_ownership, state.OwnershipContext,
            micUpload, systemUpload, sidecars.AudioUploadPath).ConfigureAwait(false);
        // The job is done once journalled: the send may take long or wait for the licence, the
        // network or an update, outside the processing watchdog; the drain sends it.
        _log.LogInformation("Job {JobId}: audio journalled for server recognition", job.Id);
    }

    /// <summary>
    /// Sends every journal that is due, oldest first. A licence refusal, a missing pairing or a
    /// maintenance hold ends the round without spending attempts.
    /// </summary>
    public async Task DrainAsync(CancellationToken cancellationToken)
    {
        if (!await _sendGate.WaitAsync(0, cancellationToken).ConfigureAwait(false)) return;
        try
        {
            using var maintenance = UpdateMaintenanceGate.TryEnterActivity();
            if (maintenance is null) return;
            if (_license.IsHolding)
            {
                _log.LogDebug("Audio uploads skipped — server licence inactive until {Until:u}", _license.RetryNotBefore);
                return;
            }

            var now = _clock.UtcNow;
            foreach (var (path, state) in Journals()
                .Where(j => IsWaiting(j.State) && j.State.NextAttemptUtc <= now)
                .OrderBy(j => j.State.NextAttemptUtc))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!await SendAsync(path, state, cancellationToken).ConfigureAwait(false)) break;
            }
        }
        finally
        {
            _sendGate.Release();
        }
    }

    /// <summary>
    /// One send of one journal and what follows from the answer. Returns false when the rest of
    /// the round must wait (licence, pairing, maintenance).
    /// </summary>
    private async Task<bool> SendAsync(string path, AudioUploadState state, CancellationToken ct)
    {
        var jobId = Guid.TryParse(state.ClientJobId, out var id) ? id : Guid.Empty;
        // Audio the user cancelled is never sent.
        if (RecordingCancellation.IsCancelled(state.RawMicPath)) return true;
        // Audio of another (or no known) server is held until that server is current again or
        // the user adopts it.
        if (_endpoint is not null && (state.ServerUrl is null || state.ServerUrl != ServerOrigin.Current(_endpoint)))
            return true;

        try
        {
            if (_ownership is not null)
            {
                state = await PreservePrivateOwnershipAsync(_ownership, RecordingsDir, state, ct).ConfigureAwait(false);
                if (state.OwnershipContext is { } owner)
                    await VerifyOwnershipAsync(_ownership, owner, state, ct).ConfigureAwait(false);
            }

            var request = new AudioUploadRequest(
                state.MicUploadPath,
                string.IsNullOrEmpty(state.SystemUploadPath) ? null : state.SystemUploadPath,
                state.DurationSeconds,
                state.ClientJobId,
                state.Language);
            AudioUploadResponse response;
            using (_activity?.Enter())
            {
                response = state.ServerUrl is { } serverUrl
                    ? await _server.UploadAudioAsync(request, serverUrl, ct).ConfigureAwait(false)
                    : await _server.UploadAudioAsync(request, ct).ConfigureAwait(false);
            }

            _license.ReportActive();
            await MarkUploadedAsync(path, state, response.TranscriptId).ConfigureAwait(false);
            Diagnostics.DiagnosticsEvents.Increment("uploads");
            _ = _toast.ShowAsync(ToastTemplates.UploadedToServer(jobId), CancellationToken.None);
            _log.LogInformation("Job {JobId}: audio uploaded, transcript_id={Id}", jobId, response.TranscriptId);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (LicenseInactiveException ex)
        {
            // Held without spending an attempt; the notice shows once per stretch.
            var notify = _license.ReportInactive(ex.RetryAfter);
            var until = _license.RetryNotBefore ?? _clock.UtcNow + LicenseInactive.DefaultWait;
            WriteFile(path, state with { NextAttemptUtc = until, UpdatedUtc = _clock.UtcNow });
            if (notify) _ = _toast.ShowAsync(ToastTemplates.LicenseInactive(), CancellationToken.None);
            _log.LogWarning("Audio upload of job {JobId}: server licence inactive — held until {Until:u}, no attempt spent", jobId, until);
            return false;
        }
        catch (Exception ex) when (ex is UnauthorizedServerException or NotPairedException or CredentialStoreUnavailableException or ServerMaintenanceHoldException)
        {
            _log.LogWarning("Audio upload of job {JobId} held ({Error}), no attempt spent", jobId, ex.GetType().Name);
            return false;
        }
        catch (AudioUploadTooLargeException)
        {
            await RejectAsync(path, state, jobId, ToastTemplates.AudioTooLarge(jobId)).ConfigureAwait(false);
            return true;
        }
        catch (ServerHttpException ex) when (ex.StatusCode is HttpStatusCode.RequestEntityTooLarge
            or HttpStatusCode.UnsupportedMediaType or HttpStatusCode.UnprocessableEntity)
        {
            await RejectAsync(path, state, jobId, ToastTemplates.AudioRejected(jobId)).ConfigureAwait(false);
            return true;
        }
        catch (ServerHttpException ex) when (ex.StatusCode != HttpStatusCode.Forbidden && TranscriptRetryPolicy.IsFinalRejection(ex))
        {
            // Refused for good: parked as a dead letter, which "Retry send" puts back.
            var reason = ex.ServerDetail ?? $"HTTP {(int)ex.StatusCode}";
            WriteFile(path, state with { DeadLetteredUtc = _clock.UtcNow, DeadLetterReason = reason, UpdatedUtc = _clock.UtcNow });
            _deadLetters?.NoteChanged();
            _ = _toast.ShowAsync(ToastTemplates.AudioRejected(jobId), CancellationToken.None);
            _log.LogError("Audio upload of job {JobId} refused by the server with {Status} ({Reason}) — kept as a dead letter", jobId, (int)ex.StatusCode, reason);
            return true;
        }
        catch (Exception ex)
        {
            if (ex is ServerHttpException { StatusCode: HttpStatusCode.Forbidden })
                _ = _toast.ShowAsync(ToastTemplates.ServerRecognitionDisabled(jobId), CancellationToken.None);

            var attempt = state.RetryCount + 1;
            var now = _clock.UtcNow;
            if (attempt >= AttemptsBeforeGivingUp)
            {
                // Tried again after the next start of the app.
                WriteFile(path, state with { RetryCount = attempt, GivenUpUtc = now, UpdatedUtc = now });
                Diagnostics.DiagnosticsEvents.RecordError("upload_stuck", ex);
                _ = _toast.ShowAsync(ToastTemplates.AudioUploadGivenUp(jobId), CancellationToken.None);
                _log.LogWarning(ex, "Audio upload of job {JobId} given up after {Count} attempts — retried after a restart", jobId, attempt);
                return true;
            }

            var next = now + TranscriptRetryPolicy.BackoffFor(attempt);
            WriteFile(path, state with { RetryCount = attempt, NextAttemptUtc = next, UpdatedUtc = now });
            _log.LogWarning(ex, "Audio upload of job {JobId} failed (attempt {Attempt}), next try at {Next:O}", jobId, attempt, next);
            return true;
        }
    }

    /// <summary>
    /// The server took the audio: the recording gets its uploaded marker (with the transcript id)
    /// and loses the journal and the upload copies, so retention can clean it later.
    /// </summary>
    private async Task MarkUploadedAsync(string path, AudioUploadState state, int transcriptId)
    {
        var sidecars = RecordingSidecars.ForMicPath(state.RawMicPath);
        sidecars?.WriteUploadedMarker(transcriptId);
        await CaptureOwnershipContext.TrackAsync(_ownership, state.OwnershipContext, sidecars?.UploadedMarkerPath)
            .ConfigureAwait(false);
        File.Delete(path);
        DeleteUploadCopies(state);
    }

    /// <summary>Terminal refusal of the audio itself: the raw tracks stay, marked rejected, and are not sent again.</summary>
    private async Task RejectAsync(string path, AudioUploadState state, Guid jobId, ToastMessage toast)
    {
        if (RecordingSidecars.ForMicPath(state.RawMicPath) is { } sidecars)
        {
            File.WriteAllText(sidecars.AudioRejectedMarkerPath, state.ClientJobId);
            await CaptureOwnershipContext.TrackAsync(_ownership, state.OwnershipContext, sidecars.AudioRejectedMarkerPath)
                .ConfigureAwait(false);
        }
        File.Delete(path);
        DeleteUploadCopies(state);
        _ = _toast.ShowAsync(toast, CancellationToken.None);
        _log.LogError("Audio upload of job {JobId} rejected; the recording is kept", jobId);
    }

    private void DeleteUploadCopies(AudioUploadState state)
    {
        foreach (var copy in new[] { state.MicUploadPath, state.SystemUploadPath })
        {
            if (string.IsNullOrEmpty(copy) || !PcmAudioPreparer.IsPreparedCopyPath(copy)) continue;
            try { File.Delete(copy); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log.LogDebug("Upload copy {File} left for retention ({Kind})", Path.GetFileName(copy), ex.GetType().Name);
            }
        }
    }

    /// <summary>Not parked, and not given up during this run of the app.</summary>
    private bool IsWaiting(AudioUploadState state) =>
        state.DeadLetteredUtc is null && !(state.GivenUpUtc >= _startedUtc);

    private List<(string Path, AudioUploadState State)> Journals()
    {
        var journals = new List<(string, AudioUploadState)>();
        foreach (var path in EnumerateSidecarFiles(RecordingsDir, _log))
        {
            if (TryRead(path) is { } state) journals.Add((path, state));
        }
        return journals;
    }

    /// <summary>Reads a journal; null when it is missing, too large or not a journal.</summary>
    public static AudioUploadState? TryRead(string path)
    {
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length > MaxSidecarBytes) return null;
            return JsonSerializer.Deserialize<AudioUploadState>(File.ReadAllText(path), Json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Writes a journal through a side file, so a reader sees the old or the new state, never half.</summary>
    public static void WriteFile(string path, AudioUploadState state)
    {
        var temp = path + ".tmp";
        Diagnostics.DurableFile.WriteAllText(temp, JsonSerializer.Serialize(state, Json));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>Every journal under the recordings folder; an unreadable folder gives none and a log line.</summary>
    public static IReadOnlyList<string> EnumerateSidecarFiles(string recordingsDir, ILogger log)
    {
        try
        {
            return DataWipe.SafeFiles(recordingsDir)
                .Where(file => Path.GetFileName(file).EndsWith(SidecarSuffix, StringComparison.Ordinal)
                    && DataWipe.IsOwnedRecordingName(Path.GetFileName(file)))
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.LogWarning(ex, "Audio upload journals could not be listed");
            return [];
        }
    }

    /// <summary>
    /// A journal written without an owner keeps the private owner its recording was captured under,
    /// so a retry cannot relabel a private capture with a server.
    /// </summary>
    public static async Task<AudioUploadState> PreservePrivateOwnershipAsync(
        IRecordingsOwnershipStore ownership, string recordingsDir, AudioUploadState state, CancellationToken ct)
    {
        if (state.OwnershipContext is not null) return state;
        var relative = Path.GetRelativePath(recordingsDir, state.RawMicPath);
        var owned = await ownership.EnumerateOwnedAsync(recordingsDir, AppConstants.Profile.CredentialTargetPrefix, ct)
            .ConfigureAwait(false);
        var capture = owned.FirstOrDefault(file => file.Kind == "private_capture"
            && string.Equals(file.RelativePath, relative, RecordingPathSafety.Comparison));
        return capture is null
            ? state
            : state with { OwnershipContext = new CaptureOwnershipContext(recordingsDir, capture.Owner) };
    }

    /// <summary>
    /// The recording's tracks must still belong to the journal's owner; a track the store lists
    /// under another owner throws, and nothing is sent or revived.
    /// </summary>
    public static async Task VerifyOwnershipAsync(
        IRecordingsOwnershipStore ownership, CaptureOwnershipContext context, AudioUploadState state, CancellationToken ct)
    {
        var owned = await ownership.EnumerateOwnedAsync(context.RecordingsRoot, context.Owner.ProfilePrefix, ct)
            .ConfigureAwait(false);
        foreach (var track in new[] { state.RawMicPath, state.RawSystemPath })
        {
            if (string.IsNullOrEmpty(track)) continue;
            var relative = Path.GetRelativePath(context.RecordingsRoot, track);
            var entry = owned.FirstOrDefault(file =>
                string.Equals(file.RelativePath, relative, RecordingPathSafety.Comparison));
            if (entry is not null && entry.Owner != context.Owner)
                throw new IOException("Файл принадлежит другому подключению Ralsavex.");
        }
    }
}
