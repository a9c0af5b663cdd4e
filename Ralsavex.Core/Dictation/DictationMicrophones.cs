/*
 * Describes an audio capture device and derives its connection kind from the enumerator prefix,
 * the form factor and the sample rate; a separate record pairs an optional device id with a hint.
 */
namespace Ralsavex.Core.Dictation;

internal sealed record DictationMicrophoneMetadata(
    string? Id,
    string? Enumerator,
    uint? FormFactor,
    int SampleRate)
{
    internal bool Bluetooth => Enumerator?.StartsWith("BTH", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Needs a BTHLE prefix and at least 32000 Hz, so a BTHLE device at 16000 Hz is not LowEnergy.
    /// A null enumerator makes this flag and every other flag false.
    /// </summary>
    internal bool LowEnergy => Enumerator?.StartsWith("BTHLE", StringComparison.OrdinalIgnoreCase) == true
                               && SampleRate >= 32000;

    internal bool BuiltIn => FormFactor == 4
                             && !Bluetooth
                             && Enumerator is not null
                             && !Enumerator.StartsWith("USB", StringComparison.OrdinalIgnoreCase)
                             && !Enumerator.StartsWith("SWD", StringComparison.OrdinalIgnoreCase)
                             && !Enumerator.StartsWith("ROOT", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unlike BuiltIn, this allows USB devices and form factors 5 and 6.
    /// </summary>
    internal bool Wired => !Bluetooth
                           && Enumerator is not null
                           && FormFactor is 4 or 5 or 6
                           && !Enumerator.StartsWith("SWD", StringComparison.OrdinalIgnoreCase)
                           && !Enumerator.StartsWith("ROOT", StringComparison.OrdinalIgnoreCase);
}

internal sealed record DictationMicrophoneChoice(string? Id, string? Hint);
