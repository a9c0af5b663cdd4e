/*
 * Reports local recognition as available when the supplied delegate says the preferred Parakeet
 * model is installed, asking the delegate again on every read.
 */
using Ralsavex.Core.Recognition;

namespace Ralsavex.Core.Transcription;

public sealed class ParakeetLocalRecognitionAvailability : ILocalRecognitionAvailability
{
    private readonly Func<bool> _modelInstalled;
    public ParakeetLocalRecognitionAvailability(Func<bool> modelInstalled) => _modelInstalled = modelInstalled;
    public bool IsAvailable => _modelInstalled();
}
