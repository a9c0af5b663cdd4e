/*
 * The seams of the pairing flow: how the approval wait sleeps, which app version is sent, and
 * which Whisper model the wizard recommends.
 */
namespace Ralsavex.Core.Onboarding;

/// <summary>Ожидание между опросами результата привязки.</summary>
public interface IPairingDelay
{
    Task DelayAsync(TimeSpan delay, CancellationToken ct);
}

/// <summary><see cref="IPairingDelay"/> на обычном таймере.</summary>
public sealed class SystemPairingDelay : IPairingDelay
{
    public Task DelayAsync(TimeSpan delay, CancellationToken ct) => Task.Delay(delay, ct);
}

/// <summary>Версия приложения, которую мастер сообщает серверу.</summary>
public interface IAppVersionProvider
{
    string CurrentVersion { get; }
}

/// <summary>Рекомендуемый вариант модели Whisper.</summary>
public interface IPairingModelRecommender
{
    string GetRecommendedVariant();

    string GetDefaultRecommendation();
}
