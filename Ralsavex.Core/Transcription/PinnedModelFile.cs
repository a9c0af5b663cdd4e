namespace Ralsavex.Core.Transcription;

/// <summary>A model file pinned by the committed SHA256SUMS manifest.</summary>
public sealed record PinnedModelFile(string Name, long Size, string Sha256, string Url = "");
