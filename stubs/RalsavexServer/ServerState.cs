/*
 * STAND-IN for the Ralsavex server, not the server itself: what the stand-in was sent, kept in
 * memory for as long as it runs. Devices pair with the one administrator code printed at start;
 * pairing the same install again issues a new token and revokes the old one. Given a MAX bot link,
 * a second code (the one the bot would send) makes a pairing that waits until the administrator
 * approves it (Approve, from the stand-in's console). The paired user's transcripts are the
 * files of the folder given at start (read afresh on every call): a file with
 * text is a ready transcript, an empty file one the server failed to produce. Each device is told
 * of every such file once, through its poll tasks. A release given at start is published with
 * its SHA-256 and an Ed25519 signature over UpdateSignature.Message.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Ralsavex.Core.Updates;

namespace RalsavexServer;

/// <summary>Memory of the stand-in server.</summary>
public sealed class ServerState(string adminCode, string? transcriptsFolder)
{
    /// <summary>Wrong pairing codes in a row before pairing answers 429 for <see cref="LockTime"/>.</summary>
    public const int WrongCodesBeforeLock = 5;
    public static readonly TimeSpan LockTime = TimeSpan.FromMinutes(1);
    /// <summary>Diagnostics reports accepted per minute before the stand-in answers 429.</summary>
    public const int ReportsPerMinute = 30;

    private readonly object _gate = new();
    private readonly Dictionary<string, Device> _byToken = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Device> _byInstall = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>MAX pairings waiting for approval, by install id.</summary>
    private readonly Dictionary<string, (string UserName, string DeviceName)> _waiting = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _fileIds = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _signatures = new(StringComparer.Ordinal);
    private readonly Queue<DateTimeOffset> _recentReports = new();
    private int _wrongCodes;
    private DateTimeOffset _lockedUntil;
    private int _nextTaskId;
    private long _nextReportId;

    public string AdminCode { get; } = adminCode;
    public string? TranscriptsFolder { get; } = transcriptsFolder;
    /// <summary>The MAX bot link given at start; null when the stand-in offers no MAX pairing.</summary>
    public string? MaxBotLink { get; init; }
    /// <summary>The code the MAX bot would send the user; null without a bot link.</summary>
    public string? MaxCode { get; init; }
    /// <summary>The release the version feed offers; null when none was given at start.</summary>
    public Release? PublishedRelease { get; init; }

    /// <summary>Transcripts the devices tried to deliver, held back: the licence is inactive.</summary>
    public List<JsonElement> HeldTranscripts { get; } = [];
    /// <summary>Audio uploads refused for the same reason: client job id and track sizes.</summary>
    public List<string> RefusedUploads { get; } = [];
    public List<JsonElement> Reports { get; } = [];
    public List<JsonElement> Summaries { get; } = [];
    public List<JsonElement> Tickets { get; } = [];

    public sealed record Device(string Token, string InstallId, string UserName, string DeviceName)
    {
        public HashSet<int> Told { get; } = [];
        public string? AppVersion { get; set; }
    }

    /// <summary>
    /// A published installer: its file, version, SHA-256, the signature over them and the public
    /// key to bake; SigningKey is the private key, so a restart can keep it (--release-key).
    /// </summary>
    public sealed record Release(string File, string Version, string Sha256, string Signature, string PublicKey, string SigningKey)
    {
        /// <summary>Hashes the file and signs version and digest with the key given, or a new one.</summary>
        public static Release Publish(string file, string version, string? signingKey)
        {
            var key = signingKey is null
                ? new Ed25519PrivateKeyParameters(new SecureRandom())
                : new Ed25519PrivateKeyParameters(Convert.FromBase64String(signingKey), 0);
            string sha;
            using (var stream = System.IO.File.OpenRead(file))
                sha = Convert.ToHexStringLower(SHA256.HashData(stream));
            var message = UpdateSignature.Message(version, sha);
            var signer = new Ed25519Signer();
            signer.Init(true, key);
            signer.BlockUpdate(message, 0, message.Length);
            return new Release(Path.GetFullPath(file), version, sha, Convert.ToBase64String(signer.GenerateSignature()),
                Convert.ToBase64String(key.GeneratePublicKey().GetEncoded()), Convert.ToBase64String(key.GetEncoded()));
        }
    }

    /// <summary>A ready transcript of the folder: id, file and when it was last written.</summary>
    public sealed record TranscriptFile(int Id, string Path, string Title, DateTimeOffset WrittenAt, long Size);

    /// <summary>
    /// Pairs a device: null and the wait when wrong codes locked pairing, Waiting for the MAX code,
    /// otherwise the new device (null device and null wait for a wrong code).
    /// </summary>
    public (Device? Device, TimeSpan? Locked, bool Waiting) Pair(string? code, string installId, string userName, string deviceName, DateTimeOffset now)
    {
        lock (_gate)
        {
            if (now < _lockedUntil)
                return (null, _lockedUntil - now, false);
            var max = IsMaxCode(code);
            if (!max && !string.Equals(code, AdminCode, StringComparison.Ordinal))
            {
                if (++_wrongCodes >= WrongCodesBeforeLock)
                {
                    _wrongCodes = 0;
                    _lockedUntil = now + LockTime;
                }
                return (null, null, false);
            }
            _wrongCodes = 0;
            if (max)
            {
                _waiting[installId] = (userName, deviceName);
                return (null, null, true);
            }
            return (Register(installId, userName, deviceName), null, false);
        }
    }

    /// <summary>
    /// The administrator approves the MAX pairing waiting under this install id: the device is
    /// paired (null when none waits).
    /// </summary>
    public Device? Approve(string installId)
    {
        lock (_gate)
            return _waiting.Remove(installId, out var waiting) ? Register(installId, waiting.UserName, waiting.DeviceName) : null;
    }

    /// <summary>The device the code paired under this install id, or null; Waiting while a MAX pairing awaits approval.</summary>
    public (Device? Device, bool Waiting) PairResult(string? code, string installId)
    {
        lock (_gate)
        {
            if (!string.Equals(code, AdminCode, StringComparison.Ordinal) && !IsMaxCode(code))
                return (null, false);
            return _waiting.ContainsKey(installId) ? (null, true) : (_byInstall.GetValueOrDefault(installId), false);
        }
    }

    private bool IsMaxCode(string? code) => MaxCode is not null && string.Equals(code, MaxCode, StringComparison.Ordinal);

    /// <summary>A new device and token; a new pairing of the same install revokes its earlier token.</summary>
    private Device Register(string installId, string userName, string deviceName)
    {
        if (_byInstall.Remove(installId, out var earlier))
            _byToken.Remove(earlier.Token);
        var device = new Device(RandomNumberGenerator.GetHexString(40, lowercase: true), installId, userName, deviceName);
        _byToken[device.Token] = device;
        _byInstall[installId] = device;
        return device;
    }

    public Device? DeviceFor(string? token)
    {
        if (string.IsNullOrEmpty(token))
            return null;
        lock (_gate)
            return _byToken.GetValueOrDefault(token);
    }

    /// <summary>Tasks for the files this device has not been told of yet; each is told once.</summary>
    public List<(int TaskId, string Type, int TranscriptId)> TakeTasks(Device device)
    {
        var tasks = new List<(int, string, int)>();
        foreach (var (id, file) in ScanFolder())
        {
            lock (_gate)
            {
                if (!device.Told.Add(id))
                    continue;
                tasks.Add((++_nextTaskId, file.Length == 0 ? "transcript_failed" : "transcript_ready", id));
            }
        }
        return tasks;
    }

    /// <summary>The ready transcripts (files with text), newest id first.</summary>
    public List<TranscriptFile> ReadyTranscripts() =>
        ScanFolder()
            .Where(static f => f.File.Length > 0)
            .Select(static f => new TranscriptFile(
                f.Id, f.File.FullName, Path.GetFileNameWithoutExtension(f.File.Name),
                new DateTimeOffset(f.File.LastWriteTimeUtc, TimeSpan.Zero), f.File.Length))
            .OrderByDescending(static f => f.Id)
            .ToList();

    /// <summary>
    /// Records a diagnostics report (or, with isReport false, a daily summary): its id, signature
    /// and how often that signature came; null when reports reached the per-minute limit.
    /// </summary>
    public (long Id, string Signature, int Count)? Report(JsonElement body, string signatureSource, DateTimeOffset now, bool isReport)
    {
        lock (_gate)
        {
            if (isReport)
            {
                while (_recentReports.Count > 0 && now - _recentReports.Peek() >= TimeSpan.FromMinutes(1))
                    _recentReports.Dequeue();
                if (_recentReports.Count >= ReportsPerMinute)
                    return null;
                _recentReports.Enqueue(now);
            }
            var signature = Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(signatureSource)))[..16];
            var count = _signatures[signature] = _signatures.GetValueOrDefault(signature) + 1;
            (isReport ? Reports : Summaries).Add(body);
            return (++_nextReportId, signature, count);
        }
    }

    public void Keep<T>(List<T> list, T item)
    {
        lock (_gate)
            list.Add(item);
    }

    /// <summary>The folder's files with their ids; an id is given once per path, in name order.</summary>
    private List<(int Id, FileInfo File)> ScanFolder()
    {
        if (TranscriptsFolder is null || !Directory.Exists(TranscriptsFolder))
            return [];
        var files = new DirectoryInfo(TranscriptsFolder).EnumerateFiles()
            .Where(static f => !f.Name.StartsWith('.'))
            .OrderBy(static f => f.Name, StringComparer.Ordinal)
            .ToList();
        lock (_gate)
        {
            return files.Select(f =>
            {
                if (!_fileIds.TryGetValue(f.FullName, out var id))
                    _fileIds[f.FullName] = id = _fileIds.Count + 1;
                return (id, f);
            }).ToList();
        }
    }
}
