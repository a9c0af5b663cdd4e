namespace Ralsavex.Core.Polling;

/// <summary>What started a "My transcripts" sync.</summary>
public enum MyTranscriptsTrigger
{
    /// <summary>The server announced a finished transcript (poll task transcript_ready).</summary>
    TranscriptReady,

    /// <summary>The server came back after it was not online.</summary>
    CatchUp,

    /// <summary>A scheduled retry after a failed sync.</summary>
    Retry,

    /// <summary>The user asked for it.</summary>
    Manual,

    /// <summary>The poll worker's spelling of <see cref="CatchUp"/>.</summary>
    Catchup = CatchUp,
}
