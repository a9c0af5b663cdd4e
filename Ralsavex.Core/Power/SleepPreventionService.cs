/*
 * Holds idle sleep while a meeting is capturing or the processing queue has pending or active
 * work, and releases it otherwise. Coordinator property changes and queue pending-count changes
 * each rerun one full decision. That decision goes to the shared ExecutionStateHolder, which
 * ignores repeated values. Stopping unsubscribes, requests release and waits until the holder has
 * applied it.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Ralsavex.Core.Pipeline;

namespace Ralsavex.Core.Power;

public sealed class SleepPreventionService : IHostedService, IDisposable
{
    private readonly IMeetingCoordinator _meeting;
    private readonly IProcessingQueue _queue;
    private readonly ExecutionStateHolder _holder;
    private readonly object _applyLock = new();

    public SleepPreventionService(
        IMeetingCoordinator meeting,
        IProcessingQueue queue,
        ExecutionStateHolder holder)
    {
        _meeting = meeting;
        _queue = queue;
        _holder = holder;
    }

    /// <summary>Recording and queued processing both hold idle sleep.</summary>
    public static bool IsRequired(CoordinatorMode mode, int pendingJobs)
        => mode == CoordinatorMode.Recording || pendingJobs > 0;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _meeting.PropertyChanged += OnMeetingChanged;
        _queue.PendingCountChanged += OnPendingChanged;
        // Runs after subscribing, so a change arriving in between still triggers its own Apply.
        Apply();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _meeting.PropertyChanged -= OnMeetingChanged;
        _queue.PendingCountChanged -= OnPendingChanged;
        // Taking the lock keeps this release from landing between an Apply's reads and its
        // SetRequired.
        lock (_applyLock)
        {
            _holder.SetRequired(false, "shutdown");
        }
        return _holder.FlushAsync(cancellationToken);
    }

    private void OnMeetingChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null name means every property may have changed.
        if (e.PropertyName is null or nameof(IMeetingCoordinator.State))
        {
            Apply();
        }
    }

    private void OnPendingChanged(object? sender, int _) => Apply();

    private void Apply()
    {
        // Handlers may fire on different threads; the lock keeps each read-and-set pair ordered.
        lock (_applyLock)
        {
            var mode = _meeting.State.Mode;
            var pending = _queue.PendingCount;
            var busy = _queue.HasActiveWork;
            // Example: mode not Recording, no pending jobs, HasActiveWork true gives required true
            // with reason "processing". The reason is logged only when the value changes.
            _holder.SetRequired(
                _meeting.IsCaptureActive || busy || IsRequired(mode, pending),
                _meeting.IsCaptureActive ? "recording" : busy ? "processing" : "idle");
        }
    }

    public void Dispose()
    {
        _meeting.PropertyChanged -= OnMeetingChanged;
        _queue.PendingCountChanged -= OnPendingChanged;
    }
}

public static class SleepPreventionServiceCollectionExtensions
{
    /// <summary>
    /// The holder is a singleton, so one thread and one request serve the whole process.
    /// </summary>
    public static IServiceCollection AddRalsavexSleepPrevention(this IServiceCollection services)
        => services.AddSingleton<IExecutionStateApi, Win32ExecutionStateApi>()
            .AddSingleton<ExecutionStateHolder>()
            .AddHostedService<SleepPreventionService>();
}
