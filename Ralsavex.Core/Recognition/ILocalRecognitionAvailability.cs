namespace Ralsavex.Core.Recognition;

/// <summary>One local engine's answer to "could it recognize right now".</summary>
public interface ILocalRecognitionAvailability
{
    bool IsAvailable { get; }
}
