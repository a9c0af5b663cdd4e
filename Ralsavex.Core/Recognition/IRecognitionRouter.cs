namespace Ralsavex.Core.Recognition;

/// <summary>Decides, per utterance, where recognition runs.</summary>
public interface IRecognitionRouter
{
    RecognitionRoute Resolve();

    /// <summary>Downloads of additional local models are off (build profile or instance_mode).</summary>
    bool ModelDownloadsDisabled { get; }

    /// <summary>User-facing reason why nothing can recognize.</summary>
    string? UnavailableReason { get; }
}
