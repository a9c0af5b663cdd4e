using Ralsavex.Core.Storage;
using Ralsavex.Core.Transcription;
using Serilog;

namespace PelbeRel;

/// <summary>
/// Mini shows only locally downloadable recognition models. Choosing one here makes
/// dictation use it.
/// </summary>
public sealed class MiniModels : IDisposable
{
    private readonly ISettingsStore _settings;
    private readonly LocalModelInstaller? _installer;
    private readonly Func<GigaAmModelStatus> _gigaAmStatus;
    private readonly Func<GigaAmModelFault?> _gigaAmFault;
    private readonly Func<bool> _gigaAmFailedToLoad;
    private readonly Func<Task> _waitForGigaAmCheck;

    /// <summary>Fires when the choice, a download or its progress changes.</summary>
    public event Action? Changed;

    public MiniModels(
        ISettingsStore settings,
        LocalModelInstaller? installer,
        Func<bool> gigaAmFailedToLoad,
        Func<GigaAmModelStatus>? gigaAmStatus = null,
        Func<GigaAmModelFault?>? gigaAmFault = null,
        Func<Task>? waitForGigaAmCheck = null)
    {
        _settings = settings;
        _installer = installer;
        _gigaAmFailedToLoad = gigaAmFailedToLoad;
        // Defaults read GigaAmModel's static state; tests inject their own probes.
        _gigaAmStatus = gigaAmStatus ?? (() => GigaAmModel.PeekStatus());
        _gigaAmFault = gigaAmFault ?? GigaAmModel.PeekFault;
        _waitForGigaAmCheck = waitForGigaAmCheck ?? (() => GigaAmModel.LocateAsync());
        if (_installer is not null)
        {
            _installer.Changed += OnInstallerChanged;
            _installer.ProgressChanged += OnInstallerProgress;
        }

        // Static event subscription; Dispose must run to unsubscribe, or this instance stays
        // referenced.
        GigaAmModel.VerificationCompleted += OnInstallerChanged;
    }

    /// <summary>What the window may offer: only locally downloadable models.</summary>
    public static IReadOnlyList<LocalEngine> Engines => LocalModelInstaller.Downloadable;

    public bool Downloadable => _installer is not null;

    public LocalModelInstaller? Installer => _installer;

    /// <summary>The model dictation uses.</summary>
    public LocalEngine Choice =>
        GigaAmEnginePolicy.DictationPreferredFor(_settings.Current.DictationRecognitionEngine);

    public bool IsReady(LocalEngine engine)
    {
        if (engine == LocalEngine.GigaAmV3Onnx)
        {
            // The built-in model counts as ready only when its files were found and it has not
            // failed to load.
            return _gigaAmStatus() == GigaAmModelStatus.Found && !_gigaAmFailedToLoad();
        }

        return _installer?.IsInstalled(engine) == true;
    }

    public bool IsChoiceReady => IsReady(Choice);

    /// <summary>True when dictation has to be told about a missing model.</summary>
    public bool IsChoiceMissing => Downloadable && !IsChoiceReady;

    /// <summary>The status probe for the built-in model has not finished yet.</summary>
    private bool ChoiceIsBeingChecked =>
        Choice == LocalEngine.GigaAmV3Onnx && _gigaAmStatus() == GigaAmModelStatus.Unknown;

    public bool Select(LocalEngine engine)
    {
        // Reselecting the current choice saves nothing and raises no Changed; it only reports
        // readiness.
        if (engine == Choice)
            return IsReady(engine);
        // A model that is not ready is never saved as the choice.
        if (!IsReady(engine))
        {
            Log.Information("Mini dictation model: {Engine} refused, its model is not ready", engine);
            return false;
        }

        Log.Information("Mini dictation model: {Engine} chosen", engine);
        _settings.QueueUpdate(s => s with
        {
            DictationRecognitionEngine = GigaAmEnginePolicy.KeyOf(engine),
        });
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Called once a model file has really been deleted. Deleting the chosen downloadable
    /// model returns dictation to the built-in GigaAM.
    /// </summary>
    public void OnDeleted(LocalEngine engine)
    {
        // The built-in model is never the one reset here; deleting any other model still raises
        // Changed so the window refreshes.
        if (engine != LocalEngine.GigaAmV3Onnx && Choice == engine)
        {
            _settings.QueueUpdate(s => s with
            {
                DictationRecognitionEngine = GigaAmEnginePolicy.KeyOf(LocalEngine.GigaAmV3Onnx),
            });
        }
        Changed?.Invoke();
    }

    public string MenuHeader
    {
        get
        {
            var choice = DisplayName(Choice);
            if (_installer?.IsDownloading(Choice) == true)
                return $"Модель {choice}: скачивается {_installer.ProgressOf(Choice):P0}";
            if (IsChoiceReady)
                return $"Модель {choice}: готова";
            if (ChoiceIsBeingChecked)
                return $"Модель {choice}: проверяю…";
            // Without an installer nothing can be downloaded, so the header points to reinstalling
            // instead of a download.
            if (_installer is null)
            {
                var fault = _gigaAmFault();
                return fault == GigaAmModelFault.MissingFiles
                    ? "Встроенная модель GigaAM не найдена — переустановите Ralsavex"
                    : fault == GigaAmModelFault.InvalidFiles
                        ? "Встроенная модель GigaAM повреждена — переустановите Ralsavex"
                        : "Встроенная модель GigaAM не запустилась — переустановите Ralsavex";
            }
            return $"Модель {choice} не скачана — скачать…";
        }
    }

    /// <summary>
    /// True when the chosen model is not available and a download should be offered.
    /// Waits for the built-in model check first; when the built-in GigaAM is ready,
    /// dictation switches back to it instead.
    /// </summary>
    public async Task<bool> NeedsDownloadAsync(CancellationToken cancellationToken)
    {
        if (_installer is null)
            return false;

        // Do not offer a download while the built-in model status is still unknown.
        for (var pass = 0; pass < 3 && _gigaAmStatus() == GigaAmModelStatus.Unknown; pass++)
        {
            await _waitForGigaAmCheck().WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        if (IsChoiceReady || ChoiceIsBeingChecked || _installer.IsDownloading(Choice))
            return false;
        // A downloadable choice that is missing falls back to a ready built-in model instead of
        // offering a download.
        if (Choice != LocalEngine.GigaAmV3Onnx && IsReady(LocalEngine.GigaAmV3Onnx))
        {
            _settings.QueueUpdate(s => s with
            {
                DictationRecognitionEngine = GigaAmEnginePolicy.KeyOf(LocalEngine.GigaAmV3Onnx),
            });
            Changed?.Invoke();
            return false;
        }
        return true;
    }

    public static string DisplayName(LocalEngine engine) =>
        GigaAmEnginePolicy.ParakeetVariantOf(engine) is { } variant
            ? ParakeetModel.DisplayName(variant)
            : "GigaAM v3";

    private void OnInstallerChanged(object? sender, EventArgs e) => Changed?.Invoke();

    private void OnInstallerProgress(LocalEngine engine, double progress) => Changed?.Invoke();

    public void Dispose()
    {
        if (_installer is not null)
        {
            _installer.Changed -= OnInstallerChanged;
            _installer.ProgressChanged -= OnInstallerProgress;
        }

        GigaAmModel.VerificationCompleted -= OnInstallerChanged;
    }
}
