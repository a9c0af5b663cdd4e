/*
 * Reports local recognition as available when the supplied delegate says the model is installed,
 * asking the delegate again on every read. Given the transcription language too, it also requires
 * a language the Russian-only model reads.
 */
using Ralsavex.Core.Recognition;

namespace Ralsavex.Core.Transcription;

public sealed class GigaAmLocalRecognitionAvailability : ILocalRecognitionAvailability
{
    private readonly Func<bool> _modelInstalled;
    private readonly Func<string>? _language;
    public GigaAmLocalRecognitionAvailability(Func<bool> modelInstalled) => _modelInstalled = modelInstalled;
    public GigaAmLocalRecognitionAvailability(Func<bool> modelInstalled, Func<string> language)
        : this(modelInstalled) => _language = language;
    public bool IsAvailable =>
        _modelInstalled() && (_language is null || GigaAmTranscriber.SupportsLanguage(_language()));
}
