/*
 * The start of a recording and the full rebuild of its streams. Start opens the first
 * generation, the two WAV sessions and the device watch for a new recording epoch; a side that
 * cannot be opened leaves the recording to the other side instead of failing it. The rebuild
 * replaces a broken or outdated generation with a new one and falls back to one side when only
 * that side can be opened again.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Ralsavex.Core.Recovery;
using Ralsavex.Core.Server;
using Serilog;

namespace Ralsavex.Core.Audio;

public sealed partial class WasapiAudioCapture
{
    /// <summary>The input the system WAV session is set up for while no output is being captured.</summary>
    private static readonly WaveFormat IdleSystemInputFormat = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

    private async Task StartCoreAsync(CancellationToken ct)
    {
        lock (_generationLock)
        {
            if (_state != State.Idle)
                throw new InvalidOperationException($"Cannot start: state is {_state}");
            _state = State.Starting;
        }

        var epoch = _gate.BeginEpoch();
        ResetRecordingState();
        var lifetime = new CancellationTokenSource();
        Interlocked.Exchange(ref _lifetimeCts, lifetime)?.Dispose();

        CaptureGeneration? gen = null;
        string? micPath = null, systemPath = null;
        var systemFailed = false;
        try
        {
            var root = _recordingsDirectoryProvider();
            Directory.CreateDirectory(root);
            (micPath, systemPath) = ReserveRecordingPaths(root);
            var sidecars = RecordingSidecars.ForMicPath(micPath)!;
            // A cancel marker with this timestamp can only be left from an older recording; it
            // must not cancel this one.
            if (File.Exists(sidecars.TerminalCanceledPath))
                File.Delete(sidecars.TerminalCanceledPath);

            OwnershipContext = await ResolveOwnershipAsync(root, ct).ConfigureAwait(false);
            if (_serverOrigin is { } origin)
            {
                try { sidecars.WriteServerUrl(origin); }
                catch (ArgumentException ex) { Log.Warning(ex, "The server address is not a valid origin; no server sidecar written"); }
            }
            ct.ThrowIfCancellationRequested();

            var failedSide = new FailedSide();
            string? micId, micName;
            using var enumerator = new MMDeviceEnumerator();
            try
            {
                gen = BuildGeneration(1, failedSide, out micId, out micName);
            }
            catch (Exception ex) when (failedSide.Kind == StreamKind.System && ex is not OperationCanceledException)
            {
                Log.Warning(ex, "The system audio could not be opened — recording the microphone only");
                gen = CreateMicOnlyGeneration(enumerator, 1);
                micId = micName = null;
                systemFailed = true;
            }

            var startedAt = Clock();
            _micSession = new AudioCaptureSession(micPath, gen.MicSource!.WaveFormat, 1, startedAt, Clock);
            _systemSession = new AudioCaptureSession(systemPath,
                gen.SystemSource?.WaveFormat ?? IdleSystemInputFormat, 2, startedAt, Clock);
            _micPath = micPath;
            _systemPath = systemPath;
            Volatile.Write(ref _silenceWatch, new SystemSilenceWatch(startedAt));
            _microphoneRetry.Reset(startedAt);
            _outputRetry.Reset(startedAt);

            Volatile.Write(ref _generation, gen);
            _renderDeviceId = gen.RenderDeviceId;
            AttachHandlers(gen);
            gen.NoteMicPacket(Clock());
            gen.MicSource.StartRecording();
            if (gen.SystemSource != null)
            {
                try
                {
                    gen.SystemSource.StartRecording();
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "The system audio did not start — recording the microphone only");
                    gen = StartMicOnlyInstead(gen, enumerator);
                    Volatile.Write(ref _generation, gen);
                    systemFailed = true;
                }
            }
            if (micId == null)
            {
                using var micDevice = ResolveMicDevice(enumerator);
                micId = TryGetDeviceId(micDevice);
                micName = TryGetFriendlyName(micDevice);
            }
            NoteMicEndpoint(micId, micName, announce: false);

            lock (_generationLock)
            {
                ct.ThrowIfCancellationRequested();
                _state = State.Recording;
            }
        }
        catch (Exception ex)
        {
            await AbandonStartAsync(gen, micPath, systemPath, lifetime).ConfigureAwait(false);
            if (ex is not MicrophonePermissionDeniedException && HResults.IsAccessDenied(ex))
                throw new MicrophonePermissionDeniedException(
                    "Нет доступа к микрофону. Разрешите доступ в Параметрах Windows → Конфиденциальность → Микрофон.", ex);
            throw;
        }

        if (gen.SystemSource == null)
        {
            // Either no output exists (the availability probe rebuilds once one appears) or the
            // output failed (the periodic system-audio retry brings it back).
            if (systemFailed) MarkSystemAudioLost(announce: true);
            else SystemAudioUnavailable = true;
        }
        StartWatchingRenderDevice();
        StartStreamWatchdog();
        VerifyOutputDeviceAfterStart(gen);
        Log.Information("Audio capture started gen={Gen} epoch={Epoch} system={Mode}", gen.Id, epoch, gen.SystemMode);
    }

    /// <summary>Clears everything one recording leaves behind before the next one starts.</summary>
    private void ResetRecordingState()
    {
        Interlocked.Exchange(ref _failedRaised, 0);
        Interlocked.Exchange(ref _micSilenceReported, 0);
        Interlocked.Exchange(ref _microphoneLost, 0);
        Interlocked.Exchange(ref _stallRestartsWithoutAudio, 0);
        Interlocked.Exchange(ref _orphanedGenerationSeen, 0);
        Interlocked.Exchange(ref _systemAudioLost, 0);
        Interlocked.Exchange(ref _systemOutputUnavailable, 0);
        Interlocked.Exchange(ref _lastSystemRetryTicks, 0);
        Volatile.Write(ref _micEndpoint, null);
        Volatile.Write(ref _silenceWatch, null);
        _paused = false;
        _micPath = null;
        _systemPath = null;
        OwnershipContext = null;
    }

    /// <summary>
    /// The two track paths of a new recording, named by its local start second. A second already
    /// taken in the folder moves the name on by a second, as two recordings may not share a
    /// timestamp (it is their job id).
    /// </summary>
    private static (string Mic, string System) ReserveRecordingPaths(string root)
    {
        var at = DateTime.Now;
        while (true)
        {
            var stem = Path.Combine(root, "recording_" + at.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture));
            var mic = stem + "_mic.wav";
            var system = stem + "_system.wav";
            if (!File.Exists(mic) && !File.Exists(system))
                return (mic, system);
            at = at.AddSeconds(1);
        }
    }

    private async Task<CaptureOwnershipContext?> ResolveOwnershipAsync(string root, CancellationToken ct)
    {
        if (_ownerProvider is null || ServerOrigin.Normalize(_serverOrigin) is not { } origin) return null;
        try
        {
            var owner = await _ownerProvider(origin, ct).ConfigureAwait(false);
            return owner is null ? null : new CaptureOwnershipContext(root, owner);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Ownership is best effort (its tracking only logs too): the recording goes on without it.
            Log.Warning(ex, "Could not resolve the owner of the recording's files — recording without ownership");
            return null;
        }
    }

    /// <summary>Undoes a start that failed: streams, sessions, watchers and the empty tracks.</summary>
    private async Task AbandonStartAsync(CaptureGeneration? gen, string? micPath, string? systemPath, CancellationTokenSource lifetime)
    {
        StopStreamWatchdog();
        StopWatchingRenderDevice();
        try { lifetime.Cancel(); } catch (ObjectDisposedException) { }

        var started = Interlocked.Exchange(ref _generation, null) ?? gen;
        if (started != null)
        {
            started.StopAccepting();
            try { started.MicSource?.StopRecording(); }
            catch (Exception ex) { Log.Debug(ex, "mic StopRecording threw after a failed start"); }
            try { started.SystemSource?.StopRecording(); }
            catch (Exception ex) { Log.Debug(ex, "system StopRecording threw after a failed start"); }
            await DisposeBoundedAsync(started).ConfigureAwait(false);
        }
        TryRelease(Interlocked.Exchange(ref _micSession, null), "the microphone WAV");
        TryRelease(Interlocked.Exchange(ref _systemSession, null), "the system WAV");

        // Nothing was recorded: the tracks would only come back as orphans at the next start.
        foreach (var path in new[] { micPath, systemPath })
        {
            if (path == null) continue;
            try { File.Delete(path); }
            catch (Exception ex) { Log.Debug(ex, "Could not delete the track of a failed start"); }
        }
        _micPath = null;
        _systemPath = null;
        OwnershipContext = null;
        _state = State.Idle;
    }

    /// <summary>
    /// Replaces <paramref name="gen"/> with a freshly opened generation. With
    /// <paramref name="restoreMissingFirst"/>, a generation that records one side only first tries
    /// to bring the missing side back next to it. Otherwise the old generation is stopped and
    /// drained, and a new one opened on the current devices; when only one side opens again, the
    /// recording goes on with that side as the keep flags allow, and the other is marked lost.
    /// </summary>
    private async Task RestartBothStreamsAsync(CaptureGeneration gen, CancellationToken ct, int epoch,
        bool keepSystemIfMicFails, bool restoreMissingFirst, bool keepMicIfSystemFails)
    {
        ct.ThrowIfCancellationRequested();
        if (restoreMissingFirst && gen.IsSystemOnly && MicrophoneUnavailable && gen is { IsDisposed: false, IsAccepting: true })
        {
            await RestoreMicrophoneAsync(gen, ct, epoch).ConfigureAwait(false);
            return;
        }

        gen.StopAccepting();
        try { gen.MicSource?.StopRecording(); }
        catch (Exception ex) { Log.Debug(ex, "mic StopRecording threw before a restart"); }
        try { gen.SystemSource?.StopRecording(); }
        catch (Exception ex) { Log.Debug(ex, "system StopRecording threw before a restart"); }
        await DrainAsync(gen, ct).ConfigureAwait(false);

        var failedSide = new FailedSide();
        try
        {
            StartBothStreams(gen, failedSide, ct, epoch);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not StaleGenerationException)
        {
            if (failedSide.Kind == StreamKind.Mic && keepSystemIfMicFails && TryStartSystemOnly(gen, ct, epoch))
            {
                MarkMicrophoneLost();
            }
            else if (failedSide.Kind == StreamKind.System && keepMicIfSystemFails && TryStartMicOnly(gen, ct, epoch))
            {
                MarkSystemAudioLost(announce: true);
            }
            else
            {
                throw;
            }
        }
        await DisposeBoundedAsync(gen).ConfigureAwait(false);
    }
}
