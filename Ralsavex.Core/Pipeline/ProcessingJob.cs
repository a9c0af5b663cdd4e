using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Ralsavex.Core.Audio;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;

namespace Ralsavex.Core.Pipeline;

/// <summary>
/// A recording that is waiting for, or currently going through, the pipeline:
/// the user can watch the queue and cancel an item. Stage and
/// TranscriptionProgress are observable because the queue window binds to them.
/// </summary>
public sealed partial class ProcessingJob : ObservableObject
{
    /// <summary>
    /// Blank or whitespace-only input falls back to the default language, so callers never carry an
    /// empty language into the pipeline.
    /// </summary>
    public static string NormalizeLanguage(string language)
    {
        return string.IsNullOrWhiteSpace(language) ? "ru" : language;
    }

    /// <summary>
    /// Blank or whitespace-only input falls back to the default display name; any other value
    /// passes through unchanged.
    /// </summary>
    public static string NormalizeUserName(string userName)
    {
        return string.IsNullOrWhiteSpace(userName) ? "Пользователь" : userName;
    }

    /// <summary>
    /// The local engine a job is made for: the key of the engine the settings prefer.
    /// </summary>
    public static string ModelVariantOf(Storage.RalsavexSettings settings)
    {
        return Transcription.GigaAmEnginePolicy.KeyOf(
            Transcription.GigaAmEnginePolicy.PreferredFor(settings.LocalRecognitionEngine));
    }

    /// <summary>
    /// A job for a recording already on disk (a repeat, or one recovered at start): its id and
    /// creation time follow from the timestamp its files are named by (local yyyyMMdd_HHmmss);
    /// language, name and engine come from the settings as they are now.
    /// </summary>
    public static ProcessingJob ForSavedRecording(string timestamp, string micPath, string systemPath,
        TimeSpan duration, Storage.RalsavexSettings settings, bool isRecovered = false)
    {
        return new ProcessingJob
        {
            Id = Recovery.RecordingJobId.ForTimestamp(timestamp),
            CreatedAt = DateTime.TryParseExact(timestamp, "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal, out var local) ? local.ToUniversalTime() : File.GetCreationTimeUtc(micPath),
            MicPath = micPath,
            SystemPath = systemPath,
            Duration = duration,
            Language = NormalizeLanguage(settings.TranscriptionLanguage),
            UserName = NormalizeUserName(settings.UserName ?? string.Empty),
            ModelVariant = ModelVariantOf(settings),
            IsRecovered = isRecovered,
        };
    }

    public required Guid Id { get; init; }
    public required DateTime CreatedAt { get; init; }
    public required string MicPath { get; init; }
    public CaptureOwnershipContext? OwnershipContext { get; init; }
    public required string SystemPath { get; init; }
    public required TimeSpan Duration { get; init; }
    public int PauseCount { get; init; }
    public int PausedSeconds { get; init; }
    public required string Language { get; init; }
    public required string UserName { get; init; }
    public required string ModelVariant { get; init; }

    /// <summary>
    /// True for an item rebuilt from an orphan WAV by crash recovery — the
    /// "recovered" marker shown in the list.
    /// </summary>
    public bool IsRecovered { get; init; }

    [ObservableProperty]
    private PipelineStage _stage = PipelineStage.Queued;

    [ObservableProperty]
    private double _transcriptionProgress;

    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Continuations run asynchronously so a waiter resumed by TrySetResult cannot run inline
    /// inside RequestCancellation.
    /// </summary>
    private readonly TaskCompletionSource _cancellationRequested = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// 0 or 1, written only through Interlocked.Exchange so that exactly one caller wins the cancel
    /// request.
    /// </summary>
    private int _cancelRequested;

    /// <summary>Whether cancellation has been requested (via the pipeline's own mechanism).</summary>
    public bool IsCancellationRequested => Volatile.Read(ref _cancelRequested) != 0;

    internal CancellationToken CancellationToken => _cancellation.Token;

    internal Task CancellationRequested => _cancellationRequested.Task;

    /// <summary>
    /// Idempotent: only the first call returns true and fires the token and the
    /// CancellationRequested task; later calls return false and change nothing.
    /// </summary>
    internal bool RequestCancellation()
    {
        if (Interlocked.Exchange(ref _cancelRequested, 1) != 0)
        {
            return false;
        }

        try
        {
            // The stage is set before the token fires, so observers see Canceling before any token
            // callback reacts.
            Stage = PipelineStage.Canceling;
        }
        catch (Exception)
        {
            // Sidecars are authoritative for crash recovery; the queue UI state
            // must never make a durably accepted cancellation fail.
        }
        try
        {
            _cancellation.Cancel();
        }
        catch (Exception ex) when (ex is AggregateException or ObjectDisposedException)
        {
            // A synchronous token callback failure must not prevent the durable
            // terminal sidecar or this runtime event from being published.
        }
        // TrySetResult rather than SetResult: the exchange above already limits this to one call,
        // and it cannot throw here.
        _cancellationRequested.TrySetResult();
        return true;
    }

    internal void MarkCanceled()
    {
        try
        {
            Stage = PipelineStage.Cancelled;
        }
        catch (Exception)
        {
            // Recovery is sidecar-based; keep the core pipeline's typed
            // cancellation path independent of presentation notification faults.
        }
    }

    /// <summary>
    /// Not called from RequestCancellation; cancelling after this throws ObjectDisposedException,
    /// which RequestCancellation swallows.
    /// </summary>
    internal void DisposeCancellation() => _cancellation.Dispose();
}
