/*
 * Wires the polling services into the container. Where one object must serve several roles, the
 * concrete type is registered once and its interfaces and hosted service resolve it through
 * factories. As a result the sync, the dead letters and the poll worker each run as a single
 * instance. Try-registrations leave earlier registrations in place, while plain ones add to them.
 */
using Ralsavex.Core.AutoRecord;
using Ralsavex.Core.Calendar;
using Ralsavex.Core.Server;
using Ralsavex.Core.Settings;
using Ralsavex.Core.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace Ralsavex.Core.Polling;

public static class PollingServiceCollectionExtensions
{
    /// <summary>
    /// Registers the poll worker plus its seams
    /// (<see cref="IPollTaskHandlerRegistry"/>,
    /// <see cref="IPendingTranscriptDrain"/>), the My Transcripts sync,
    /// the dead letters, the calendar event cache and the call-detection auto recorder.
    /// </summary>
    public static IServiceCollection AddRalsavexPolling(this IServiceCollection services)
    {
        // Makes IOptions of the worker options resolvable; the factory further down reads its
        // value.
        services.AddOptions<PollWorkerOptions>();

        // One server status feed instance, replacing any earlier
        // registration.
        services.RemoveAll<Ralsavex.Core.Settings.IServerStatusFeed>();
        services.AddSingleton<ProductionServerStatusFeed>();
        // A factory that forwards to the concrete singleton, so the interface and the concrete
        // type share one instance.
        services.AddSingleton<Ralsavex.Core.Settings.IServerStatusFeed>(static sp => sp.GetRequiredService<ProductionServerStatusFeed>());

        // Calendar events of each poll reply, kept in one cache the poll worker fills.
        services.AddSingleton<CalendarEventCache>();
        services.AddSingleton<ICalendarEventStore>(static sp => sp.GetRequiredService<CalendarEventCache>());

        services.AddSingleton<IPollTaskHandlerRegistry, PollTaskHandlerRegistry>();

        // My Transcripts server sync: resolvable on its own and run as a
        // hosted service on the same instance.
        services.TryAddSingleton<MyTranscriptsAnnouncements>();
        services.TryAddSingleton<IRecordingPathsRelocator, PendingRecordingPathsRelocator>();
        services.TryAddSingleton<MyTranscriptsSync>();
        services.TryAddSingleton<IMyTranscriptsSync>(sp => sp.GetRequiredService<MyTranscriptsSync>());
        // The hosted service resolves the same instance that IMyTranscriptsSync returns, so the
        // background run and direct callers share its state.
        services.AddHostedService(sp => sp.GetRequiredService<MyTranscriptsSync>());
        // TryAddEnumerable skips a second registration with the same implementation type, so
        // calling this method twice adds this handler only once.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IPollTaskHandler, MyTranscriptsPollTaskHandler>());

        // Upload activity tracker, also reachable through IUploadActivity.
        services.TryAddSingleton<UploadActivityTracker>();
        services.TryAddSingleton<IUploadActivity>(static sp => sp.GetRequiredService<UploadActivityTracker>());

        // Registered only if nothing registered a licence gate before.
        services.TryAddSingleton<ILicenseGate, LicenseGate>();

        // A plain AddSingleton, so a repeat call adds another registration, and the last one wins
        // on resolve. Its optional ledger, endpoint and settings parameters stay null when those
        // services are not registered.
        services.AddSingleton<IPendingTranscriptDrain, PendingTranscriptDrain>();

        // Transcripts that could not be delivered are listed as dead
        // letters, so the user can resubmit or discard them by hand.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IDeadLetterSource, TranscriptDeadLetterSource>());

        // One dead letters instance behind its concrete type, its
        // interface and the hosted service.
        services.AddSingleton<DeadLetters>();
        // Forwards to the concrete registration so that the interface and the hosted service below
        // use one instance.
        services.AddSingleton<IDeadLetters>(static sp => sp.GetRequiredService<DeadLetters>());
        services.AddHostedService(static sp => sp.GetRequiredService<DeadLetters>());

        // Options value taken from the options instance, with defaults
        // when none is configured.
        services.AddSingleton<PollWorkerOptions>(static sp => sp.GetService<IOptions<PollWorkerOptions>>()?.Value ?? new PollWorkerOptions());
        services.AddSingleton<PollWorker>();
        // Hosted through the concrete singleton, so the started worker is the same object that the
        // refresher registration below returns.
        services.AddHostedService(static sp => sp.GetRequiredService<PollWorker>());

        // The same worker instance doubles as the UI's refresh seam.
        services.AddSingleton<IServerStatusRefresher>(static sp => sp.GetRequiredService<PollWorker>());

        // Local call-detection recorder.
        services.AddHostedService<CallDetectionAutoRecorder>();

        // Returns the same collection so calls can be chained.
        return services;
    }
}
