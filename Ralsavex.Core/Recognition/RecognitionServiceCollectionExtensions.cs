namespace Ralsavex.Core.Recognition;

using Audio;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Polling;
using Server;
using Transcription;

public static class RecognitionServiceCollectionExtensions
{
    /// <summary>
    /// Server-mode recognition: the audio preparer, the remembered server answer,
    /// the router, the instance mode, the licence gate, the audio dead-letter source
    /// and the audio uploader.
    /// </summary>
    public static IServiceCollection AddRalsavexServerRecognition(this IServiceCollection services)
    {
        // TryAdd calls keep any registration made earlier, so tests and hosts can substitute their
        // own.
        services.TryAddTransient<IPcmAudioPreparer, PcmAudioPreparer>();
        services.TryAddSingleton<IServerRecognitionState, ServerRecognitionState>();
        // The local-model inventory implementation lives here while the transcription
        // layer stays Recognition-agnostic.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ILocalRecognitionAvailability, WhisperLocalRecognitionAvailability>());
        services.TryAddSingleton<IRecognitionRouter, RecognitionRouter>();
        services.TryAddSingleton<IInstanceModeSource, InstanceModeSource>();
        services.AddHostedService<InstanceModePolicyBootstrapper>();
        services.TryAddSingleton<ILicenseGate, LicenseGate>();
        services.TryAddSingleton<AudioDeadLetterSource>();
        // Forwards to the concrete singleton so the dead-letter list and direct consumers share
        // one instance and one count.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IDeadLetterSource, AudioDeadLetterSource>(
            sp => sp.GetRequiredService<AudioDeadLetterSource>()));
        services.TryAddSingleton<IServerRecognitionUploader, ServerRecognitionUploader>();
        return services;
    }
}
