/*
 * The real JsonSettingsStore with a write delay no test outlasts: settings changed through
 * QueueUpdate stay in memory and settings.json is never written.
 */
using Microsoft.Extensions.Options;
using Ralsavex.Core.Storage;

namespace Ralsavex.Core.Tests.Fakes;

internal static class UnwrittenSettings
{
    public static JsonSettingsStore Create() => new(Options.Create(new SettingsStoreOptions
    {
        SettingsPath = Path.Combine(Path.GetTempPath(), "ralsavex-unwritten", "settings.json"),
        DebounceDelay = TimeSpan.FromHours(1),
    }));
}
