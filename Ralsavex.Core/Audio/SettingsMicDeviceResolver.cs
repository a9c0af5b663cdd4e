/*
 * The microphone the user chose in Settings (selectedMicrophoneId), read on every call so a new
 * choice applies to the next recording. A choice that is not set, no longer present or not active
 * falls back to the Windows default recording device.
 */
using NAudio.CoreAudioApi;
using Ralsavex.Core.Storage;
using Serilog;

namespace Ralsavex.Core.Audio;

/// <summary><see cref="IMicDeviceResolver"/> over the settings' selected microphone.</summary>
public sealed class SettingsMicDeviceResolver : IMicDeviceResolver
{
    private readonly ISettingsStore _settings;

    public SettingsMicDeviceResolver(ISettingsStore settings) => _settings = settings;

    public string? SelectedDeviceId => _settings.Current.SelectedMicrophoneId;

    public MMDevice Resolve(MMDeviceEnumerator enumerator)
    {
        var selected = SelectedDeviceId;
        if (!string.IsNullOrWhiteSpace(selected))
        {
            try
            {
                var device = enumerator.GetDevice(selected);
                if (device.State == DeviceState.Active)
                {
                    return device;
                }

                device.Dispose();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "The selected microphone is not available; using the default one");
            }
        }

        return enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
    }
}
