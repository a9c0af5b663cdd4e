/*
 * Registers the local recognition stack: a GigaAM transcriber, two Parakeet variants and, unless
 * withoutWhisper is given, the Whisper services. All of these sit behind a transient
 * LocalEngineSwitchingTranscriber. Its engine choice and readiness checks are delegates that read
 * settings and the service provider only when invoked. Most registrations use TryAdd, so services
 * registered earlier are kept. The IWhisperTranscriber registration uses AddTransient and is added
 * on every call.
 */
using Ralsavex.Core.App;
using Ralsavex.Core.Audio;
using Ralsavex.Core.Diagnostics;
using Ralsavex.Core.Gpu;
using Ralsavex.Core.Recognition;
using Ralsavex.Core.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace Ralsavex.Core.Transcription;

public static class GigaAmServiceCollectionExtensions
{
    public static IServiceCollection AddRalsavexLocalGigaAm(
        this IServiceCollection services,
        Func<IServiceProvider, IWhisperTranscriber>? withoutWhisper = null)
    {
        services.TryAddTransient<IPcmAudioPreparer, PcmAudioPreparer>();
        services.TryAddSingleton<IWhisperInferenceGate, WhisperInferenceGate>();
        services.TryAddSingleton(sp => new GigaAmTranscriber(
            sp.GetRequiredService<IPcmAudioPreparer>(),
            log: sp.GetService<ILogger<GigaAmTranscriber>>()));
        // TryAddEnumerable lets several ILocalRecognitionAvailability implementations coexist
        // while skipping a second registration of the same implementation type.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ILocalRecognitionAvailability, GigaAmLocalRecognitionAvailability>(
            sp => new GigaAmLocalRecognitionAvailability(
                () => GigaAmReadyInDirectory(sp),
                () => sp.GetRequiredService<ISettingsStore>().Current.TranscriptionLanguage)));
        // The installer gets a fixed blocked download policy and the blocked message for the
        // current build profile.
        services.TryAddSingleton(_ => new LocalModelInstaller(
            () => ModelDownloadPolicy.Blocked,
            () => ModelDownloadPolicy.BlockedMessageFor(AppConstants.Profile.IsCustomServerBuild)));
        // The loop variable is fresh per iteration, so each keyed factory builds the transcriber
        // for its own variant key.
        foreach (var variant in new[] { ParakeetVariant.V3, ParakeetVariant.Ultra })
        {
            services.TryAddKeyedSingleton(variant, (sp, _) => new ParakeetTranscriber(
                sp.GetRequiredService<IPcmAudioPreparer>(),
                variant,
                log: sp.GetService<ILogger<ParakeetTranscriber>>()));
        }

        services.TryAddEnumerable(ServiceDescriptor.Singleton<ILocalRecognitionAvailability, ParakeetLocalRecognitionAvailability>(
            sp => new ParakeetLocalRecognitionAvailability(() =>
            {
                // Parakeet counts as available only when the preferred engine maps to a Parakeet
                // variant whose model is installed; a null variant gives false.
                var preferred = GigaAmEnginePolicy.ParakeetVariantOf(
                    GigaAmEnginePolicy.PreferredFor(sp.GetRequiredService<ISettingsStore>().Current.LocalRecognitionEngine));
                return preferred is { } variant
                       && sp.GetRequiredService<LocalModelInstaller>().IsInstalled(GigaAmEnginePolicy.EngineOf(variant));
            })));
        // When withoutWhisper is supplied, its result fills the Whisper slot, and the
        // Whisper-installed check returns false without touching the Whisper services, which are
        // then not registered.
        services.AddTransient<IWhisperTranscriber>(sp => new LocalEngineSwitchingTranscriber(
            sp.GetRequiredService<GigaAmTranscriber>(),
            withoutWhisper?.Invoke(sp) ?? WhisperSlot(sp),

            () => GigaAmEnginePolicy.PreferredFor(sp.GetRequiredService<ISettingsStore>().Current.LocalRecognitionEngine),
            () => GigaAmReady(sp),
            () => withoutWhisper is null && WhisperInstalled(sp),
            sp.GetService<ILogger<LocalEngineSwitchingTranscriber>>(),
            sp.GetService<IDiagnosticsReporter>(),
            sp.GetRequiredKeyedService<ParakeetTranscriber>(ParakeetVariant.V3),
            sp.GetRequiredKeyedService<ParakeetTranscriber>(ParakeetVariant.Ultra),
            () => GigaAmEnginePolicy.DictationPreferredFor(sp.GetRequiredService<ISettingsStore>().Current.DictationRecognitionEngine),
            variant => sp.GetRequiredService<LocalModelInstaller>().IsInstalled(GigaAmEnginePolicy.EngineOf(variant))));

        // The Whisper slot: models on disk, the GPU-aware factory and the transcriber over them.
        if (withoutWhisper is null)
        {
            services.TryAddSingleton<IWhisperModelDownloader, WhisperModelDownloader>();
            services.TryAddSingleton<IWhisperModelManager>(sp => new WhisperModelManager(
                WhisperModelManager.DefaultModelsDir, sp.GetRequiredService<IWhisperModelDownloader>()));
            services.TryAddSingleton<IGpuDetector, GpuDetector>();
            services.TryAddSingleton<IWhisperFactoryHandle, WhisperFactoryHandle>();
            services.TryAddSingleton<WhisperModelRecommender>();
            services.TryAddSingleton(sp => new WhisperNetTranscriber(
                sp.GetRequiredService<IWhisperFactoryHandle>(),
                sp.GetRequiredService<IPcmAudioPreparer>(),
                () => sp.GetRequiredService<WhisperModelRecommender>().GetRecommendedVariant(),
                sp.GetRequiredService<IWhisperInferenceGate>(),
                sp.GetRequiredService<WhisperModelRecommender>(),
                sp.GetService<ILogger<WhisperNetTranscriber>>()));
            // Added with AddHostedService, so the host starts it together with the application.
            services.AddHostedService<WhisperManagerInitializer>();
        }

        return services;
    }

    private static IWhisperTranscriber WhisperSlot(IServiceProvider sp) => sp.GetRequiredService<WhisperNetTranscriber>();

    /// <summary>
    /// A null list from the manager counts as no installed models.
    /// </summary>
    private static bool WhisperInstalled(IServiceProvider sp) =>
        (sp.GetRequiredService<IWhisperModelManager>().ListAvailable() ?? []).Any();

    /// <summary>
    /// Ready means the model is available and the transcriber has not recorded a failed load;
    /// resolving the transcriber here creates the singleton if it does not exist yet.
    /// </summary>
    internal static bool GigaAmReady(IServiceProvider sp) =>
        GigaAmModel.IsAvailable && !sp.GetRequiredService<GigaAmTranscriber>().LoadFailed;

    /// <summary>
    /// Unlike GigaAmReady, any PeekStatus result other than NotFound passes here, as long as
    /// loading has not failed.
    /// </summary>
    internal static bool GigaAmReadyInDirectory(IServiceProvider sp) =>
        GigaAmModel.PeekStatus() != GigaAmModelStatus.NotFound
        && !sp.GetRequiredService<GigaAmTranscriber>().LoadFailed;
}
