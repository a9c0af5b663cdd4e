/*
 * Picks the microphone from an enumerator; by default no id is selected.
 */
using NAudio.CoreAudioApi;

namespace Ralsavex.Core.Audio;

public interface IMicDeviceResolver
{
    MMDevice Resolve(MMDeviceEnumerator enumerator);
    string? SelectedDeviceId => null;
}
