/*
 * Wires the hotkey subsystem into dependency injection as singletons. HotKeyService is registered
 * once and exposed twice, as the hosted service and as IHotKeyRebinder, so rebinds act on the same
 * registrations that startup created. Because IPauseHotKeyHost and ShortcutCheck are registered
 * here, HotKeyService's optional constructor parameters receive these singletons instead of their
 * null defaults.
 */
using Ralsavex.Core.Shortcuts;
using Microsoft.Extensions.DependencyInjection;

namespace Ralsavex.App.HotKey;

public static class HotKeyServiceCollectionExtensions
{
    /// <summary>
    /// Registers the global-hotkey subsystem: the Win32 hosts for the recording and pause
    /// hotkeys, the parser, and the hosted service that owns the registrations and the
    /// state-aware routing.
    /// </summary>
    public static IServiceCollection AddRalsavexHotKey(this IServiceCollection services)
    {
        services.AddSingleton<IGlobalHotKeyHost, Win32GlobalHotKeyHost>();
        // The dedicated pause host.
        services.AddSingleton<IPauseHotKeyHost, Win32PauseHotKeyHost>();
        // The shared shortcut check, handed to HotKeyService.
        services.AddSingleton<ShortcutCheck>(_ => new ShortcutCheck());
        services.AddSingleton<IHotKeyParser, DefaultHotKeyParser>();
        services.AddSingleton<HotKeyService>();
        services.AddHostedService(static sp => sp.GetRequiredService<HotKeyService>());
        // Same singleton, second face: pages take IHotKeyRebinder so they can't reach
        // StopAsync, which only the host may own.
        services.AddSingleton<IHotKeyRebinder>(static sp => sp.GetRequiredService<HotKeyService>());
        return services;
    }
}
