using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Ralsavex.Core.App;

/// <summary>
/// Какие записи диспетчера учётных данных Windows удалить при удалении приложения.
/// </summary>
public static class UninstallCleanup
{
    /// <summary>
    /// The other builds that may share a credential prefix; only these are checked for addresses
    /// that belong to another build.
    /// </summary>
    private static readonly BuildProfile[] KnownBuilds = [BuildProfile.Production, BuildProfile.Msk, BuildProfile.Staging];

    /// <summary>
    /// Цели токена устройства для профиля: по сохранённому и по встроенному адресу сервера,
    /// кроме адресов, которые принадлежат другой известной сборке с тем же префиксом.
    /// </summary>
    public static IReadOnlyList<string> DeviceTokenTargets(BuildProfile profile, string? storedServerUrl)
    {
        var targets = new List<string>();
        void Add(string? url)
        {
            var origin = Server.ServerOrigin.Normalize(url);
            if (origin is null) return;
            var uri = new Uri(origin);
            // An origin that is the default server of another build with the same prefix is
            // skipped, so uninstalling one build does not delete another build's token.
            var belongsToAnother = KnownBuilds.Any(other =>
                other.VelopackPackId != profile.VelopackPackId
                && other.CredentialTargetPrefix == profile.CredentialTargetPrefix
                && Server.ServerOrigin.Normalize(other.DefaultServerUrl) == origin);
            if (belongsToAnother) return;
            targets.Add(Storage.CredentialTargetPolicy.Target(profile, uri, "deviceToken"));
            // Устаревшая цель уровня хоста — если её можно перенести и хост не принадлежит другой сборке.
            if (Storage.CredentialTargetPolicy.CanMigrateHostLegacy(uri) && !BelongsToAnotherBuild(profile, uri.Host))
                targets.Add(Storage.CredentialTargetPolicy.LegacyHostTarget(profile, uri, "deviceToken"));
        }
        // The stored address comes first, then the built-in one; an origin that appears twice is
        // removed by Distinct at the end.
        Add(profile.ResolveServerUrl(storedServerUrl));
        Add(profile.DefaultServerUrl);
        // Targets from before server-specific keys were used: the profile prefix for new builds,
        // and the bare "Ralsavex" key only for the Production package.
        if (!profile.ReadsLegacyCredential)
            targets.Add(profile.CredentialTargetPrefix + "/deviceToken");
        else if (profile.VelopackPackId == BuildProfile.Production.VelopackPackId)
            targets.Add("Ralsavex/deviceToken");
        return [.. targets.Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Compares hosts only, ignoring scheme and port, because a legacy host-level target is shared
    /// by every port on that host.
    /// </summary>
    static bool BelongsToAnotherBuild(BuildProfile profile, string host) =>
        KnownBuilds.Any(other => other.VelopackPackId != profile.VelopackPackId
            && other.CredentialTargetPrefix == profile.CredentialTargetPrefix
            && Uri.TryCreate(other.DefaultServerUrl, UriKind.Absolute, out var otherUri)
            && string.Equals(otherUri.Host, host, StringComparison.OrdinalIgnoreCase));

    /// <summary>Цели идентификатора установки: те же, что у токена устройства, с суффиксом installId.</summary>
    public static IReadOnlyList<string> InstallationIdTargets(BuildProfile profile, string? storedServerUrl) =>
        DeviceTokenTargets(profile, storedServerUrl)
            .Select(t => t[..^"deviceToken".Length] + "installId")
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// Цели маркера миграции учётных данных для тех же целей токена устройства.
    /// </summary>
    public static IReadOnlyList<string> MigrationMarkerTargets(BuildProfile profile, string? storedServerUrl) =>
        DeviceTokenTargets(profile, storedServerUrl)
            .Select(Storage.CredentialTargetPolicy.MigrationMarker)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>Удаляет непустые токены устройства. Возвращает цели, которые действительно удалены.</summary>
    public static IReadOnlyList<string> WipeDeviceTokens(Storage.IWindowsCredentialApi api, BuildProfile profile,
        string? storedServerUrl)
    {
        var removed = new List<string>();
        foreach (var target in DeviceTokenTargets(profile, storedServerUrl))
            try
            {
                // Targets that are empty or missing are not deleted and are left out of the
                // result.
                if (string.IsNullOrEmpty(api.ReadSecret(target))) continue;
                api.Delete(target);
                removed.Add(target);
            }
            catch (Exception)
            {
            }
        return removed;
    }

    /// <summary>
    /// Адрес сервера из файла настроек или, если там его нет, из резервной копии (.bak).
    /// </summary>
    public static string? ReadStoredServerUrl(string settingsPath)
    {
        // The .bak copy is read only when the main file has no string serverUrl or cannot be
        // parsed.
        foreach (var file in new[] { settingsPath, settingsPath + ".bak" })
            try
            {
                if (!File.Exists(file)) continue;
                // Comments and trailing commas are allowed, so a settings file edited by hand
                // still parses.
                using var json = JsonDocument.Parse(File.ReadAllBytes(file), new JsonDocumentOptions
                {
                    CommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true,
                });
                if (json.RootElement.ValueKind == JsonValueKind.Object
                    && json.RootElement.TryGetProperty("serverUrl", out var url)
                    && url.ValueKind == JsonValueKind.String)
                    return url.GetString();
            }
            catch (Exception)
            {
            }
        return null;
    }
}
