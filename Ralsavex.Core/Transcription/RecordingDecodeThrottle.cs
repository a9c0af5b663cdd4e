/*
 * Runs one native decode at a time through a WhisperInferenceGate, blocking the calling thread
 * until the gate admits the request at its priority. Once inside, it checks the recording state
 * again. If the leased model's thread count differs from the one wanted (1 while recording), it
 * acquires a replacement lease, disposes the old one and writes the new one back through ref, so
 * the caller disposes the current lease.
 */
using Ralsavex.Core.Audio;

namespace Ralsavex.Core.Transcription;

/// <summary>Serializes native decodes and switches the model to a single thread while recording.</summary>
internal sealed class RecordingDecodeThrottle
{
    private readonly WhisperInferenceGate _gate = new();

    public TResult Decode<TModel, TResult>(
        ref IdleModelCache<TModel>.Lease model,
        int normalThreads,
        Func<TModel, int> threadsOf,
        Func<int, IdleModelCache<TModel>.Lease> acquire,
        bool decodeStarted,
        TranscriptionRequestContext context,
        Action beforeNativeInference,
        Func<TModel, TResult> decode,
        CancellationToken ct) where TModel : IDisposable
    {
        var waited = false;
        // Blocks synchronously. The callback runs only if the request has to wait; it marks the
        // wait and notifies OnGateWaiting.
        _gate.WaitAsync(context.Priority, () =>
        {
            waited = true;
            context.OnGateWaiting?.Invoke();
        }, ct).GetAwaiter().GetResult();
        try
        {
            // If decoding had already started and this window had to wait, OnDecodeStarted fires
            // again after the wait.
            if (waited && decodeStarted)
                context.OnDecodeStarted?.Invoke();
            var desiredThreads = RecordingWorkload.IsRecording ? 1 : normalThreads;
            if (threadsOf(model.Value) != desiredThreads)
            {
                // The replacement is acquired before the old lease is disposed, so if the acquire
                // throws, the caller still holds a valid lease.
                var replacement = acquire(desiredThreads);
                model.Dispose();
                model = replacement;
            }
            beforeNativeInference();
            return decode(model.Value);
        }
        finally
        {
            // The gate is released even when the acquire or the decode throws.
            _gate.Release();
        }
    }
}
