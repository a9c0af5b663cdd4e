using Whisper.net;

namespace Ralsavex.Core.Transcription;

/// <summary>Shares a loaded Whisper model among callers through leases.</summary>
public interface IWhisperFactoryHandle
{
    /// <summary>Name of the runtime that loaded (or is expected to load) the model, for logs and the UI.</summary>
    string ActualRuntime { get; }

    bool IsUsingGpu { get; }

    Task<IWhisperFactoryLease> AcquireAsync(string variant, CancellationToken ct);
}

/// <summary>Keeps a loaded factory alive until disposed.</summary>
public interface IWhisperFactoryLease : IDisposable
{
    WhisperFactory Factory { get; }
}
