using Ralsavex.Core.AutoRecord;
using Ralsavex.Core.Calendar;
using Ralsavex.Core.Pipeline.Stubs;
using Ralsavex.Core.Server;
using Ralsavex.Core.Settings;
using Ralsavex.Core.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace Ralsavex.Core.Polling;

/// <summary>
/// Registers the production poll-worker stack: the real <see cref="PollWorker"/>
/// hosted service and the real <see cref="ProductionServerStatusFeed"/>
/// replacing any previously registered <see cref="IServerStatusFeed"/>.
/// </summary>
public static class PollingServiceCollectionExtensions
{
    /// <summary>Registers the poll worker + production server-status feed as singletons plus the calendar pull, so the same instances are visible to settings-UI consumers and the calendar layer.</summary>
    public static IServiceCollection AddRalsavexPolling(this IServiceCollection services)
    {
        // Registers options plumbing so the PollWorkerOptions singleton below resolves configured
        // values rather than only defaults.
        services.AddOptions<PollWorkerOptions>();

        // ProductionServerStatusFeed must be the registered concrete type so every
        // consumer reads real applied state. Any earlier IServerStatusFeed binding is
        // removed and re-bound here via a dedicated singleton, so all consumers that
        // inject IServerStatusFeed land on the same live instance.
        services.RemoveAll<IServerStatusFeed>();
        services.AddSingleton<ProductionServerStatusFeed>();
        // Forwards to the concrete singleton; registering the interface with its own type would
        // create a second feed instance with separate state.
        services.AddSingleton<IServerStatusFeed>(sp => sp.GetRequiredService<ProductionServerStatusFeed>());

        // Calendar events. One cache, two faces: ICalendarEventStore and
        // ICalendarEventMatcher (the pipeline resolves recordings against the same
        // events). CalendarPoller fills the cache.
        services.AddSingleton<CalendarEventCache>();
        services.AddSingleton<ICalendarEventStore>(sp => sp.GetRequiredService<CalendarEventCache>());
        // Replace the stub binding with the live cache.
        services.RemoveAll<ICalendarEventMatcher>();
        // RemoveAll first, because a plain AddSingleton would leave the stub as an earlier
        // descriptor that IEnumerable consumers still receive.
        services.AddSingleton<ICalendarEventMatcher>(sp => sp.GetRequiredService<CalendarEventCache>());
        services.AddHostedService<CalendarPoller>();

        // Action-call drain. Handlers are injected as IEnumerable<IPollTaskHandler>
        // into a PollTaskHandlerRegistry.
        services.AddSingleton<IPollTaskHandlerRegistry, PollTaskHandlerRegistry>();
        // MyTranscriptsSync is registered as a singleton, exposed as IMyTranscriptsSync
        // and hosted, so all three resolve the same worker.
        services.TryAddSingleton<MyTranscriptsAnnouncements>();
        // TryAdd keeps any relocator registered earlier, so a host can supply its own before
        // calling this method.
        services.TryAddSingleton<IRecordingPathsRelocator, PendingRecordingPathsRelocator>();
        services.TryAddSingleton<MyTranscriptsSync>();
        services.TryAddSingleton<IMyTranscriptsSync>(sp => sp.GetRequiredService<MyTranscriptsSync>());
        // The factory overload makes the host start and stop the same instance consumers inject;
        // AddHostedService<T>() alone would construct a second sync worker.
        services.AddHostedService<MyTranscriptsSync>(sp => sp.GetRequiredService<MyTranscriptsSync>());
        // TryAddEnumerable skips an identical service/implementation pair, so calling this method
        // twice does not register the handler twice.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IPollTaskHandler, MyTranscriptsPollTaskHandler>());

        // Foreground upload activity, exposed as IUploadActivity on one shared tracker.
        services.TryAddSingleton<UploadActivityTracker>();
        services.TryAddSingleton<IUploadActivity>(sp => sp.GetRequiredService<UploadActivityTracker>());

        services.TryAddSingleton<ILicenseGate, LicenseGate>();

        services.AddSingleton<IPendingTranscriptDrain, PendingTranscriptDrain>();

        services.TryAddEnumerable(ServiceDescriptor.Singleton<IDeadLetterSource, TranscriptDeadLetterSource>());

        services.AddSingleton<DeadLetters>();
        services.AddSingleton<IDeadLetters>(sp => sp.GetRequiredService<DeadLetters>());
        // Hosted, IDeadLetters and DeadLetters all resolve one instance, so hosted work and
        // callers share state.
        services.AddHostedService(sp => sp.GetRequiredService<DeadLetters>());

        // Falls back to defaults when no IOptions is resolvable, so PollWorker always receives a
        // non-null options object.
        services.AddSingleton<PollWorkerOptions>(sp =>
            sp.GetService<IOptions<PollWorkerOptions>>()?.Value ?? new PollWorkerOptions());
        // Register the concrete first so we can both host it and expose it as the server
        // status refresher.
        services.AddSingleton<PollWorker>();
        // Hosted worker and IServerStatusRefresher resolve the same PollWorker, so a refresh
        // request reaches the running loop.
        services.AddHostedService(sp => sp.GetRequiredService<PollWorker>());
        services.AddSingleton<IServerStatusRefresher>(sp => sp.GetRequiredService<PollWorker>());

        // Detected calls → auto-start a recording.
        services.AddHostedService<CallDetectionAutoRecorder>();

        return services;
    }
}
