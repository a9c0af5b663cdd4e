/*
 * The file side of own-server updates. It fetches the server's version feed, turns it into a
 * decision through OwnServerUpdatePolicy, and downloads the installer the decision names into
 * "<updates>/<version>/". A download is accepted only when the Ed25519 signature over version and
 * SHA-256 verifies with the build's public key and the received bytes hash to that SHA-256; the
 * signed fields are kept in a small file next to the installer, so a kept copy can be re-checked
 * later (rollback, crash-loop recovery) under a handle that keeps writers out. FlowGate lets one
 * download-or-install flow run at a time across the checker, the update service and the actions.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Ralsavex.Core.Diagnostics;
using Ralsavex.Core.Server;
using Ralsavex.Core.Updates;
using Microsoft.Extensions.Logging;

namespace Ralsavex.App.Lifecycle;

/// <summary>Лента версий своего сервера, проверенная загрузка установщиков и их сохранённые копии.</summary>
public sealed class OwnServerUpdater
{
    /// <summary>The signed fields of a kept installer, stored next to it.</summary>
    private sealed record ReleaseFile(string Version, string Sha256, string Signature);

    private const string ReleaseFileSuffix = ".release.json";
    private const int BufferSize = 81920;

    private readonly IServerClient _server;
    private readonly HttpClient _http;
    private readonly string _directory;
    private readonly ILogger<OwnServerUpdater> _log;
    private readonly Func<IEnumerable<string?>> _protectedVersions;
    private readonly UpdateDownloadProgress? _progress;
    private readonly IServerEndpointProvider? _endpoints;
    private VersionFeedResponse? _lastFeed;

    /// <param name="server">Source of the version feed.</param>
    /// <param name="http">Client for the installer downloads (see <see cref="CreateDownloadHandler"/>).</param>
    /// <param name="directory">Folder of the downloaded and kept installers, one subfolder per version.</param>
    /// <param name="log">Logger.</param>
    /// <param name="protectedVersions">Versions whose installers a pruning download must keep.</param>
    /// <param name="progress">Where download progress is published for the settings page.</param>
    /// <param name="endpoints">The configured server; installer addresses must share its origin.</param>
    public OwnServerUpdater(
        IServerClient server,
        HttpClient http,
        string directory,
        ILogger<OwnServerUpdater> log,
        Func<IEnumerable<string?>>? protectedVersions = null,
        UpdateDownloadProgress? progress = null,
        IServerEndpointProvider? endpoints = null)
    {
        _server = server;
        _http = http;
        _directory = directory;
        _log = log;
        _protectedVersions = protectedVersions ?? (() => Array.Empty<string?>());
        _progress = progress;
        _endpoints = endpoints;
    }

    /// <summary>One download-or-install flow at a time; callers try it with a zero timeout.</summary>
    public SemaphoreSlim FlowGate { get; } = new(1, 1);

    /// <summary>The feed of the last successful fetch, or null before the first one.</summary>
    public VersionFeedResponse? LastFeed => Volatile.Read(ref _lastFeed);

    /// <summary>The Ed25519 public key signatures are checked with: the one baked into the build.</summary>
    public string? PublicKey { get; init; } = UpdateSignature.BakedPublicKey;

    /// <summary>
    /// The origin installer addresses must share: the configured server's, or null when none is
    /// known (the policy then pins custom builds to their baked server).
    /// </summary>
    public Uri? UpdateOrigin =>
        _endpoints is not null && ServerOrigin.Current(_endpoints) is { } origin ? new Uri(origin) : null;

    /// <summary>
    /// The handler for installer downloads: redirects are not followed, so a download cannot leave
    /// the origin the policy allowed; only connecting is time-limited.
    /// </summary>
    public static HttpMessageHandler CreateDownloadHandler() => new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.None,
        ConnectTimeout = TimeSpan.FromSeconds(30),
    };

    /// <summary>Fetches the server's version feed and keeps it as <see cref="LastFeed"/>.</summary>
    public async Task<VersionFeedResponse> GetFeedAsync(CancellationToken ct)
    {
        var feed = await _server.GetVersionFeedAsync(ct).ConfigureAwait(false);
        Volatile.Write(ref _lastFeed, feed);
        return feed;
    }

    /// <summary>Fetches the feed and decides what it means for <paramref name="currentVersion"/>.</summary>
    public async Task<OwnUpdateDecision> CheckAsync(string currentVersion, string installId, CancellationToken ct)
    {
        var feed = await GetFeedAsync(ct).ConfigureAwait(false);
        return OwnServerUpdatePolicy.Evaluate(feed, currentVersion, installId, UpdateOrigin);
    }

    /// <summary>
    /// Downloads the installer <paramref name="decision"/> names, or re-uses an intact earlier
    /// download, and returns its path. The signature is checked before any byte is fetched and
    /// the digest after the last one; either failing throws an exception
    /// <see cref="UpdateVerification.IsFailure"/> recognises.
    /// </summary>
    /// <param name="decision">The release: version, address, SHA-256 and signature.</param>
    /// <param name="ct">Cancels the transfer.</param>
    /// <param name="prune">Also removes the folders of other versions, except the protected ones.</param>
    /// <param name="kind">What the download is for, as the progress line tells it.</param>
    public async Task<string> DownloadVerifiedAsync(
        OwnUpdateDecision decision,
        CancellationToken ct,
        bool prune = false,
        OwnDownloadKind kind = OwnDownloadKind.Update)
    {
        var version = decision.Version ?? throw new InvalidDataException("The release names no version.");
        var url = decision.Url ?? throw new InvalidDataException("The release names no installer address.");
        var sha = OwnServerUpdatePolicy.NormalizedSha256(decision.Sha256)
            ?? throw UpdateVerification.Failure("The release carries no valid SHA-256.");
        if (!UpdateSignature.Verify(version, sha, decision.Signature, PublicKey))
        {
            DiagnosticsEvents.RecordError("update_signature_mismatch");
            throw UpdateVerification.Failure($"The signature of release {version} does not verify.");
        }

        var target = InstallerPath(version);
        var part = target + ".part";
        try
        {
            if (File.Exists(target))
            {
                _progress?.Report(new OwnDownloadProgress(kind, version, OwnDownloadPhase.Verifying, 0, null));
                if (await HashFileAsync(target, ct).ConfigureAwait(false) == sha)
                {
                    Keep(target, version, sha, decision.Signature!, prune);
                    return target;
                }

                // An earlier download that no longer matches is fetched again.
                File.Delete(target);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            if (total > UpdateSignature.MaxInstallerBytes)
            {
                throw UpdateVerification.Failure($"The installer of {version} is larger than allowed.");
            }

            string digest;
            await using (var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useAsync: true))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[BufferSize];
                long received = 0;
                OwnDownloadProgress? last = null;
                int read;
                while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    received += read;
                    if (received > UpdateSignature.MaxInstallerBytes)
                    {
                        throw UpdateVerification.Failure($"The installer of {version} is larger than allowed.");
                    }

                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    var next = new OwnDownloadProgress(kind, version, OwnDownloadPhase.Downloading, received, total);
                    if (UpdateDownloadProgress.IsWorthReporting(last, next))
                    {
                        last = next;
                        _progress?.Report(next);
                    }
                }

                await output.FlushAsync(ct).ConfigureAwait(false);
                output.Flush(flushToDisk: true);
                _progress?.Report(new OwnDownloadProgress(kind, version, OwnDownloadPhase.Verifying, received, total));
                digest = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            }

            if (digest != sha)
            {
                throw UpdateVerification.Failure($"The installer of {version} does not match its SHA-256.");
            }

            File.Move(part, target, overwrite: true);
            Keep(target, version, sha, decision.Signature!, prune);
            _log.LogInformation("Update installer {Version} downloaded and verified", version);
            return target;
        }
        finally
        {
            _progress?.Report(null);
            TryDelete(part);
        }
    }

    /// <summary>
    /// Opens <paramref name="path"/> for reading and checks, under that handle, that it is the
    /// installer of <paramref name="version"/> with digest <paramref name="sha256"/> whose kept
    /// signature verifies. Null when anything differs; the returned stream is exactly what was
    /// checked, and FileShare.Read keeps writers away while it is open.
    /// </summary>
    public static async Task<FileStream?> OpenVerifiedAsync(
        string path,
        string? version,
        string? sha256,
        CancellationToken ct,
        string? publicKey = null)
    {
        var sha = OwnServerUpdatePolicy.NormalizedSha256(sha256);
        var release = ReadReleaseFile(path);
        if (version is null || sha is null || release is null
            || release.Version != version || release.Sha256 != sha
            || !UpdateSignature.Verify(version, sha, release.Signature, publicKey))
        {
            return null;
        }

        var held = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true);
        try
        {
            if (held.Length > UpdateSignature.MaxInstallerBytes
                || Convert.ToHexString(await SHA256.HashDataAsync(held, ct).ConfigureAwait(false)).ToLowerInvariant() != sha)
            {
                held.Dispose();
                return null;
            }

            held.Position = 0;
            return held;
        }
        catch
        {
            held.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The crash-loop guard's way back, before the host exists: the kept installer of
    /// <paramref name="version"/> at <paramref name="installerPath"/>, opened and checked as
    /// <see cref="OpenVerifiedAsync"/> does with the baked key; null when it is missing or damaged.
    /// </summary>
    public static FileStream? OpenKeptInstallerIfIntact(string installerPath, string version)
    {
        try
        {
            return OpenVerifiedAsync(installerPath, version, ReadReleaseFile(installerPath)?.Sha256, CancellationToken.None)
                .GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The kept installers with their signed fields; their bytes are checked when opened.</summary>
    public IReadOnlyList<LocalInstallerCopy> LocalCopies()
    {
        var copies = new List<LocalInstallerCopy>();
        if (!Directory.Exists(_directory))
        {
            return copies;
        }

        foreach (var folder in Directory.EnumerateDirectories(_directory))
        {
            var version = Path.GetFileName(folder);
            string path;
            try
            {
                path = InstallerPath(version);
            }
            catch (InvalidDataException)
            {
                continue;
            }

            if (File.Exists(path) && ReadReleaseFile(path) is { } release && release.Version == version)
            {
                copies.Add(new LocalInstallerCopy(version, path, release.Sha256));
            }
        }

        return copies;
    }

    /// <summary>
    /// Makes sure an intact installer of the running version is kept, so an update can be undone:
    /// the one kept from its own download, or else the signed one the feed names when its rollback
    /// target is the running version. Null when neither exists.
    /// </summary>
    public async Task<LocalInstallerCopy?> EnsureCopyOfRunningAsync(string currentVersion, CancellationToken ct)
    {
        foreach (var local in LocalCopies().Where(c => OwnServerUpdatePolicy.CompareVersions(c.Version, currentVersion) == 0))
        {
            await using var held = await OpenVerifiedAsync(local.InstallerPath, local.Version, local.Sha256, ct, PublicKey).ConfigureAwait(false);
            if (held is not null)
            {
                return local;
            }
        }

        var rollback = LastFeed?.Rollback;
        if (rollback?.Version?.Trim() is { } version
            && OwnServerUpdatePolicy.CompareVersions(version, currentVersion) == 0
            && OwnServerUpdatePolicy.AllowedUrl(rollback.Url, UpdateOrigin) is { } url
            && OwnServerUpdatePolicy.NormalizedSha256(rollback.Sha256) is { } sha
            && UpdateSignature.IsWellFormed(rollback.Signature)
            && OwnServerUpdatePolicy.InstallerNameMatches(url, version))
        {
            var path = await DownloadVerifiedAsync(
                new OwnUpdateDecision(OwnUpdateStatus.Rollback, version, url, sha, SignedManifest: rollback.Signature),
                ct,
                kind: OwnDownloadKind.KeptCopy).ConfigureAwait(false);
            return new LocalInstallerCopy(version, path, sha);
        }

        return null;
    }

    /// <summary>"<directory>/<version>/<installer name>"; a version that is no plain folder name is refused.</summary>
    private string InstallerPath(string version)
    {
        if (version.Length == 0 || version is "." or ".." || version.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || version.Contains('/') || version.Contains('\\'))
        {
            throw new InvalidDataException("The release version is not a valid folder name.");
        }

        return Path.Combine(_directory, version, OwnServerUpdatePolicy.InstallerFileName(version));
    }

    /// <summary>Stores the signed fields next to the installer and, when asked, prunes other versions.</summary>
    private void Keep(string installer, string version, string sha, string signature, bool prune)
    {
        var file = installer + ReleaseFileSuffix;
        DurableFile.WriteAllText(file + ".tmp", JsonSerializer.Serialize(new ReleaseFile(version, sha, signature)));
        File.Move(file + ".tmp", file, overwrite: true);
        if (!prune)
        {
            return;
        }

        try
        {
            var folders = Directory.EnumerateDirectories(_directory).Select(Path.GetFileName).OfType<string>();
            var keep = _protectedVersions().OfType<string>().Append(version);
            foreach (var folder in UpdateCacheCleanup.FoldersToRemove(folders, keep))
            {
                Directory.Delete(Path.Combine(_directory, folder), recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.LogDebug(ex, "Old update installers not removed");
        }
    }

    private static ReleaseFile? ReadReleaseFile(string installer)
    {
        try
        {
            var file = installer + ReleaseFileSuffix;
            // The file holds three short fields; anything larger is not ours.
            if (!File.Exists(file) || new FileInfo(file).Length > 4096)
            {
                return null;
            }

            return JsonSerializer.Deserialize<ReleaseFile>(File.ReadAllText(file));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static async Task<string> HashFileAsync(string path, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false)).ToLowerInvariant();
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
