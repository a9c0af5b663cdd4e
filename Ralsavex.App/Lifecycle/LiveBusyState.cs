/*
 * The app's one answer to "is Ralsavex busy right now": a meeting capture, queued or running
 * processing, a dictation, a model download, a detected call or a server upload. Every flag is read
 * live from its source; as a hosted service it listens to the sources' change events and raises
 * Changed once per change of the combined flags, which is what pauses update downloads
 * (WorkloadStop) and holds back relocation and quiet installs.
 */
using System.ComponentModel;
using Ralsavex.Core.App;
using Ralsavex.Core.Detection;
using Ralsavex.Core.Dictation;
using Ralsavex.Core.Pipeline;
using Ralsavex.Core.Polling;
using Ralsavex.Core.Transcription;
using Microsoft.Extensions.Hosting;

namespace Ralsavex.App.Lifecycle;

/// <summary>Занятость приложения по живым источникам.</summary>
public sealed class LiveBusyState : IBusyState, IHostedService
{
    private readonly IMeetingCoordinator _meeting;
    private readonly IProcessingQueue _queue;
    private readonly DictationController? _dictation;
    private readonly ICallDetector? _calls;
    private readonly IUploadActivity? _uploads;
    private readonly IWhisperModelManager? _whisper;
    private readonly LocalModelInstaller? _models;
    private readonly object _gate = new();
    /// <summary>The flags as last announced through Changed.</summary>
    private int _last;

    public LiveBusyState(
        IMeetingCoordinator meeting,
        IProcessingQueue queue,
        DictationController? dictation = null,
        ICallDetector? calls = null,
        IUploadActivity? uploads = null,
        IWhisperModelManager? whisper = null,
        LocalModelInstaller? models = null)
    {
        _meeting = meeting;
        _queue = queue;
        _dictation = dictation;
        _calls = calls;
        _uploads = uploads;
        _whisper = whisper;
        _models = models;
    }

    public event EventHandler? Changed;

    public bool IsRecording => _meeting.IsCaptureActive;

    public bool IsProcessing => _queue.HasActiveWork;

    public bool IsDictating => _dictation?.IsBusy == true;

    public bool IsDownloading =>
        _whisper?.IsDownloading == true
        || (_models is not null && Enum.GetValues<LocalEngine>().Any(_models.IsDownloading));

    public bool IsCallActive => _calls?.CurrentCall is not null;

    public bool IsUploading => _uploads?.IsUploading == true;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            _last = Flags();
        }

        _meeting.PropertyChanged += OnMeetingChanged;
        _queue.QueueChanged += OnSourceChanged;
        if (_dictation is not null) _dictation.StateChanged += OnSourceChanged;
        if (_calls is not null)
        {
            _calls.CallStarted += OnCallChanged;
            _calls.CallEnded += OnCallChanged;
        }
        if (_uploads is not null) _uploads.Changed += OnSourceChanged;
        if (_whisper is not null) _whisper.DownloadingChanged += OnSourceChanged;
        if (_models is not null) _models.Changed += OnSourceChanged;
        // A source that changed while the handlers were being attached is caught here.
        OnSourceChanged(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _meeting.PropertyChanged -= OnMeetingChanged;
        _queue.QueueChanged -= OnSourceChanged;
        if (_dictation is not null) _dictation.StateChanged -= OnSourceChanged;
        if (_calls is not null)
        {
            _calls.CallStarted -= OnCallChanged;
            _calls.CallEnded -= OnCallChanged;
        }
        if (_uploads is not null) _uploads.Changed -= OnSourceChanged;
        if (_whisper is not null) _whisper.DownloadingChanged -= OnSourceChanged;
        if (_models is not null) _models.Changed -= OnSourceChanged;
        return Task.CompletedTask;
    }

    private void OnMeetingChanged(object? sender, PropertyChangedEventArgs e) => OnSourceChanged(sender, e);

    private void OnCallChanged(object? sender, DetectedCall e) => OnSourceChanged(sender, EventArgs.Empty);

    private void OnSourceChanged(object? sender, EventArgs e)
    {
        lock (_gate)
        {
            var now = Flags();
            if (now == _last)
            {
                return;
            }

            _last = now;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    private int Flags() =>
        (IsRecording ? 1 : 0) | (IsProcessing ? 2 : 0) | (IsDictating ? 4 : 0)
        | (IsDownloading ? 8 : 0) | (IsCallActive ? 16 : 0) | (IsUploading ? 32 : 0);
}
