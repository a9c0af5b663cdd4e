/*
 * Describes one microphone choice; ToString returns the friendly name, so list controls display it
 * directly.
 */
namespace Ralsavex.Core.Settings;

/// <summary>
/// Кандидат на запись микрофона: идентификатор устройства, отображаемое имя и признак активности.
/// </summary>
public sealed record MicrophoneDevice(string Id, string FriendlyName, bool IsActive)
{
    public override string ToString() => FriendlyName;
}
