/*
 * The capture devices the General settings tab offers: the active microphones, the name of the
 * system default one, and a signal when the set of devices or the default changes.
 */
namespace Ralsavex.Core.Settings;

/// <summary>Список микрофонов для выбора в настройках.</summary>
public interface IMicrophoneEnumerator
{
    /// <summary>Raised when a device is added, removed, changes state or becomes the default; on any thread.</summary>
    event EventHandler? DevicesChanged;

    /// <summary>Active capture devices; empty when they cannot be listed.</summary>
    IReadOnlyList<MicrophoneDevice> EnumerateActiveCapture();

    /// <summary>Friendly name of the default capture device, or null when there is none.</summary>
    string? DefaultCaptureDeviceFriendlyName();
}
