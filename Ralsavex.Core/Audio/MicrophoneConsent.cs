/*
 * A consent check that always allows, returning one shared Allowed status; the private constructor
 * keeps Instance as its only object.
 */
namespace Ralsavex.Core.Audio;

public sealed record MicrophoneConsentStatus(bool IsAllowed, string? Reason = null)
{
    public static readonly MicrophoneConsentStatus Allowed = new(true);
}

public sealed class PermissiveMicrophoneConsent : IMicrophoneConsent
{
    public static readonly PermissiveMicrophoneConsent Instance = new();

    private PermissiveMicrophoneConsent() { }

    public MicrophoneConsentStatus Query() => MicrophoneConsentStatus.Allowed;
}
