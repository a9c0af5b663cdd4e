namespace Ralsavex.Core.Recognition;

using App;
using Transcription;

/// <summary>
/// Evaluates where an utterance must be recognized, from the current policy, the
/// engines and the remembered answer for THIS server.
/// </summary>
public sealed class RecognitionRouter : IRecognitionRouter
{
    private readonly IServerRecognitionState _server;
    private readonly IEnumerable<ILocalRecognitionAvailability> _local;
    private readonly BuildProfile _profile;
    private readonly Func<GigaAmModelFault?> _localModelFault;

    public RecognitionRouter(
        IServerRecognitionState server,
        IEnumerable<ILocalRecognitionAvailability> local)
        : this(server, local, AppConstants.Profile)
    {
    }

    internal RecognitionRouter(
        IServerRecognitionState server,
        IEnumerable<ILocalRecognitionAvailability> local,
        BuildProfile profile)
        : this(server, local, profile, GigaAmModel.PeekFault)
    {
    }

    internal RecognitionRouter(
        IServerRecognitionState server,
        IEnumerable<ILocalRecognitionAvailability> local,
        BuildProfile profile,
        Func<GigaAmModelFault?> localModelFault)
    {
        _server = server;
        _local = local;
        _profile = profile;
        _localModelFault = localModelFault;
    }

    /// <summary>
    /// Read on every call, so a newly downloaded model or a new server answer takes effect for the
    /// next utterance.
    /// </summary>
    public RecognitionRoute Resolve() => RecognitionRoutePolicy.Resolve(
        _server.ServerAsrEnabled,
        _local.Any(l => l.IsAvailable),
        _profile.IsCustomServerBuild);

    /// <summary>
    /// Downloads of additional local models are off — by the build profile, or by the
    /// server's instance_mode.
    /// </summary>
    public bool ModelDownloadsDisabled =>
        ModelDownloadPolicy.DisabledFor(_profile) || ModelDownloadPolicy.Blocked;

    /// <summary>
    /// Why nothing can recognize: the bundled model's own problem first, otherwise the
    /// remedy for the missing model or the disabled server recognition.
    /// </summary>
    public string? UnavailableReason
    {
        get
        {
            // A fault of the bundled model takes precedence over the generic texts below.
            var modelProblem = BundledModelTexts.RecognitionProblem(_localModelFault(), ModelDownloadsDisabled);
            if (modelProblem is not null)
            {
                return modelProblem;
            }

            // When downloads are off, the only remedy left is enabling server recognition, so the
            // text points to the administrator.
            return ModelDownloadsDisabled
                ? "Распознавание на сервере не включено для вашей учётной записи, а модели на этом компьютере нет. Обратитесь к администратору: панель → «Пользователи» → сотрудник → «Распознавание речи» → «на сервере»."
                : "Модель распознавания не скачана, а распознавание на сервере не включено. Скачайте модель в настройках или обратитесь к администратору.";
        }
    }
}
