/*
 * Reports local recognition as available when the supplied delegate says the model is installed,
 * asking the delegate again on every read.
 */
using Ralsavex.Core.Recognition;

namespace Ralsavex.Core.Transcription;

public sealed class GigaAmLocalRecognitionAvailability : ILocalRecognitionAvailability
{
    private readonly Func<bool> _modelInstalled;
    public GigaAmLocalRecognitionAvailability(Func<bool> modelInstalled) => _modelInstalled = modelInstalled;
    public bool IsAvailable => _modelInstalled();
}
