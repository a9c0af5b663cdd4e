namespace Ralsavex.Core.Transcription;

/// <summary>
/// Voice activity detector fed in fixed windows; detected speech segments queue up until popped.
/// </summary>
public interface IGigaAmVad : IDisposable
{
    void AcceptWaveform(float[] window);

    bool IsEmpty();

    /// <summary>The oldest queued segment: its first sample's position in the stream and its samples.</summary>
    (long Start, float[] Samples) Front();

    void Pop();

    /// <summary>Emits speech still pending at the end of the audio.</summary>
    void Flush();
}
