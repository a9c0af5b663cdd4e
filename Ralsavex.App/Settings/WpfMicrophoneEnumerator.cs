/*
 * Lists active capture devices and reads the default recording device's name through NAudio's
 * device enumerator, turning any failure into a logged empty list or null. The same instance
 * registers itself as an endpoint notification client. It raises DevicesChanged for additions,
 * removals, state changes and default changes, but not for property changes.
 */
using Ralsavex.Core.Settings;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace Ralsavex.App.Settings;

public sealed class WpfMicrophoneEnumerator : IMicrophoneEnumerator, IMMNotificationClient, IDisposable
{
    private readonly MMDeviceEnumerator _enumerator = new();
    private readonly ILogger<WpfMicrophoneEnumerator> _log;
    private bool _disposed;

    public event EventHandler? DevicesChanged;

    public WpfMicrophoneEnumerator(ILogger<WpfMicrophoneEnumerator> log)
    {
        _log = log;
        try
        {
            // If this fails, the instance still enumerates devices, but DevicesChanged never
            // fires.
            _enumerator.RegisterEndpointNotificationCallback(this);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Failed to register endpoint notification callback");
        }
    }

    public IReadOnlyList<MicrophoneDevice> EnumerateActiveCapture()
    {
        try
        {
            var collection = _enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
            // The list is presized to the collection count, so one active microphone gives
            // capacity 1.
            var devices = new List<MicrophoneDevice>(collection.Count);
            foreach (var device in collection)
            {
                // Each device is disposed once its ID and name are copied out, so the returned
                // records keep no device handles.
                using (device)
                {
                    devices.Add(new MicrophoneDevice(device.ID, device.FriendlyName, true));
                }
            }
            return devices;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to enumerate capture devices");
            return [];
        }
    }

    public string? DefaultCaptureDeviceFriendlyName()
    {
        try
        {
            // This asks for the default of the multimedia role only, and other roles can have a
            // different default device.
            using var device = _enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);
            return device.FriendlyName;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Failed to get default capture device");
            return null;
        }
    }

    void IMMNotificationClient.OnDeviceAdded(string deviceId) => RaiseDevicesChanged();
    void IMMNotificationClient.OnDeviceRemoved(string deviceId) => RaiseDevicesChanged();
    void IMMNotificationClient.OnDeviceStateChanged(string deviceId, DeviceState newState) => RaiseDevicesChanged();
    void IMMNotificationClient.OnDefaultDeviceChanged(DataFlow flow, Role role, string? defaultDeviceId) => RaiseDevicesChanged();
    void IMMNotificationClient.OnPropertyValueChanged(string deviceId, PropertyKey key) { }

    /// <summary>
    /// Handlers run on whatever thread delivers the device notification.
    /// </summary>
    private void RaiseDevicesChanged() => DevicesChanged?.Invoke(this, EventArgs.Empty);

    public void Dispose()
    {
        // A second call returns at once.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        try
        {
            _enumerator.UnregisterEndpointNotificationCallback(this);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Failed to unregister endpoint notification callback");
        }
        _enumerator.Dispose();
    }
}
