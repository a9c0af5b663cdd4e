/*
 * Event data for a microphone switch; Returned is false unless the constructor is told the
 * recording came back to its starting microphone.
 */
namespace Ralsavex.Core.Audio;

/// <summary>
/// The microphone changed mid-recording; carries the name of the device the recording moved to.
/// </summary>
public sealed class MicrophoneSwitchedEventArgs(string deviceName, bool returned = false) : EventArgs
{
    public string DeviceName { get; } = deviceName;

    /// <summary>The switch moved the recording onto the microphone it was started with.</summary>
    public bool Returned { get; } = returned;
}
