/*
 * The wizard's screens and the reasons a pairing attempt can fail.
 */
namespace Ralsavex.Core.Onboarding;

/// <summary>Шаг мастера привязки.</summary>
public enum PairingStep
{
    EnterName,
    OpenBot,
    EnterCode,
    Pairing,
    WaitingApproval,
    Done,
    Failed,
}

/// <summary>Почему привязка не удалась.</summary>
public enum PairingErrorCode
{
    InvalidCode,
    InvalidRequest,
    TooManyAttempts,
    IncompatibleClient,
    NetworkUnavailable,
    MalformedResponse,
    TokenSaveFailed,
    Timeout,
    InvalidServerAddress,
    Unexpected,
}
