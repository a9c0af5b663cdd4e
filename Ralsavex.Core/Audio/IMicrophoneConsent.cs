/*
 * Whether Windows lets this app use the microphone.
 */
namespace Ralsavex.Core.Audio;

public interface IMicrophoneConsent
{
    MicrophoneConsentStatus Query();
}
