namespace Ralsavex.Core.Polling;

/// <summary>One transcript file for the Recent list. Title is the display name; <paramref name="FilePath"/> points at
/// the transcript's main text file.</summary>
public sealed record MyTranscriptFile(int Id, string Title, DateTimeOffset StartedAt, string FilePath);
