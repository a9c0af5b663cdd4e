namespace Ralsavex.Core.Recognition;

using App;
using Transcription;

/// <summary>
/// Downloading additional local models. Off in the closed build, and whenever the
/// server's instance_mode restricts foreign downloads.
/// </summary>
public static class ModelDownloadPolicy
{
    public const string DisabledMessage =
        "В этой сборке модели не скачиваются из интернета. Модель можно положить в папку models вручную (см. инструкцию администратора).";

    /// <summary>
    /// Shown when <see cref="Blocked"/> comes from the server's instance_mode rather
    /// than from the build profile.
    /// </summary>
    public const string RestrictedModeMessage =
        "Загрузка дополнительных моделей из интернета в этой установке отключена. Распознавание работает на уже скачанной модели или на сервере.";

    /// <summary>
    /// Build profile alone — instance_mode-driven blocking lives in <see cref="Blocked"/>.
    /// </summary>
    public static bool DisabledFor(BuildProfile profile) => profile.IsCustomServerBuild;

    /// <summary>
    /// Always reflects the build profile, independent of the provider below, which is why StopAsync
    /// can fall back to it.
    /// </summary>
    public static bool DisabledByBuild => DisabledFor(AppConstants.Profile);

    [Obsolete("Use Blocked: since А3 the server's instance_mode can block downloads too.")]
    public static bool Disabled => DisabledByBuild;

    /// <summary>
    /// What download prompts, the model manager and command-side callers consult:
    /// kept fresh by InstanceModePolicyBootstrapper in regular operation, build
    /// profile otherwise.
    /// </summary>
    public static bool Blocked => BlockedProvider();

    /// <summary>
    /// The build-profile message wins whenever the build is custom, even if instance_mode would
    /// also block.
    /// </summary>
    public static string BlockedMessageFor(bool isCustomServerBuild) =>
        isCustomServerBuild ? DisabledMessage : RestrictedModeMessage;

    /// <summary>Replaced at startup once the settings snapshot knows the instance mode.</summary>
    public static Func<bool> BlockedProvider { get; set; } = () => DisabledByBuild;
}

/// <summary>
/// Thrown when recognition cannot be done in any way. The text is shown to the user
/// when an utterance fails permanently, so it must explain what to do directly.
/// </summary>
public sealed class RecognitionUnavailableException : TranscriptionException
{
    public RecognitionUnavailableException(string message) : base(message)
    {
    }
}
