using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using Ralsavex.Core.App;
using Ralsavex.Core.Server;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Ralsavex.Core.Diagnostics;

public sealed partial class CrashReporter
{
    public const int MaxAttempts = 20;
    public const int MaxPerDrain = 5;
    public const string CrashKind = "crash";
    public const string CrashEvent = "app_crash";

    private readonly DiagnosticsReportQueue _queue;
    private readonly SessionMarker _marker;
    private readonly IServerClient _sender;
    private readonly ILogger _log;
    private int _draining;

    /// <summary>
    /// Test opt-in only: without a running IHost, the host's origin gate is absent. The
    /// production composition root must not set this.
    /// </summary>
    public bool AllowUnscopedReportsForTests { get; init; }

    /// <summary>
    /// A report with no origin may be collected only under the test opt-in; any other report needs
    /// both the global switch and a yes from its own origin.
    /// </summary>
    private bool MayCollect(string? origin) => IsEnabled() && (
        origin is null ? AllowUnscopedReportsForTests : IsOriginEnabled(origin));

    /// <summary>True when crashes may be captured and sent; re-read before each use.</summary>
    public Func<bool> IsEnabled { get; init; } = () => true;
    public Func<IReadOnlyDictionary<string, string>> ExtraContext { get; init; } =
        () => new Dictionary<string, string>();
    public Func<string?> CurrentServerUrl { get; init; } = () => null;
    /// <summary>Whether a crash previously stored against <paramref name="origin"/> may still be
    /// sent to it &mdash; re-evaluated before every send, the per-origin analogue of
    /// <see cref="IsEnabled"/>. See <see cref="DiagnosticsReporter.IsOriginEnabled"/>.</summary>
    public Func<string, bool> IsOriginEnabled { get; init; } = _ => true;
    public Func<byte[]?> LogTail { get; init; } = () => null;
    public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.UtcNow;

    public CrashReporter(
        DiagnosticsReportQueue queue,
        SessionMarker marker,
        IServerClient sender,
        ILogger? log = null)
    {
        _queue = queue;
        _marker = marker;
        _sender = sender;
        _log = log ?? NullLogger.Instance;
    }

    public DiagnosticsReportQueue Queue => _queue;

    /// <summary>
    /// Begins the session marker. When the previous session ended uncleanly it is logged and,
    /// if collection is allowed for its origin, enqueued as a crash; returns true in that case.
    /// </summary>
    public bool Launch(string version, int pid)
    {
        // Begin returns the previous session only when it ended uncleanly, and starts the new
        // marker with the server URL that applies now.
        SessionMarker.Session? crashed = _marker.Begin(version, Now(), pid, CurrentServerUrl());
        if (crashed is null)
        {
            return false;
        }

        _log.LogWarning(
            "Previous session ended uncleanly (version={Version}, recording={Recording}, exception={Exception})",
            crashed.Version, crashed.Recording, crashed.FatalException ?? "-");
        // The warning is logged whatever the consent, but the crash is only queued when collection
        // is allowed for the origin the crashed session was using.
        if (!MayCollect(crashed.ServerUrl))
        {
            return false;
        }
        EnqueueCrash(crashed, version);
        return true;
    }

    public void SetRecording(bool recording) => _marker.SetRecording(recording);

    /// <summary>App shutdown, host still running: the session is ending now.</summary>
    public void MarkSessionEnding() => _marker.MarkSessionEnding();

    /// <summary>
    /// Marks an installer exit, so the next launch does not report this intentional install
    /// as a crash.
    /// </summary>
    public void SetInstallerExit(bool on) => _marker.SetInstallerExit(on);
    public void EndCleanly() => _marker.EndCleanly();
    public void Purge() => _queue.RemoveAll();

    public void EnqueueCrash(SessionMarker.Session previous, string runningVersion)
    {
        // Checked again here because EnqueueCrash is public and can be called without going
        // through Launch.
        if (!MayCollect(previous.ServerUrl))
        {
            return;
        }

        DateTimeOffset now = Now();
        var context = BuildContext(runningVersion);
        context["crashedVersion"] = SafeVersion(previous.Version);
        context["wasRecording"] = previous.Recording ? "true" : "false";
        // A default StartedAt means the start time is unknown, so "?" is sent. A negative gap from
        // a clock step back is clamped to 0, so a start at 10:00:00 and a now of 10:01:30.7 give
        // "90".
        context["sessionSeconds"] = previous.StartedAt == default
            ? "?"
            : ((long)Math.Max(0, (now - previous.StartedAt).TotalSeconds)).ToString(CultureInfo.InvariantCulture);
        context["detectedBy"] = "sessionMarker";
        if (SafeException(previous.FatalException) is { } exceptionType)
        {
            context["exception"] = exceptionType;
        }

        _queue.Enqueue(new DiagnosticsQueueEntry
        {
            Id = Guid.NewGuid(),
            ServerUrl = previous.ServerUrl,
            LogGzip = LogTail(),
            Kind = CrashKind,
            Event = CrashEvent,
            Message = previous.Recording ? "unclean shutdown during recording" : "unclean shutdown",
            Context = JsonSerializer.Serialize(context),
            AppVersion = SafeVersion(previous.Version) is var safeVersion && safeVersion != "?"
                ? safeVersion
                : null,
            CreatedAt = now,
        }, now);
    }

    public SortedDictionary<string, string> BuildContext(string runningVersion)
    {
        var context = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["os"] = OperatingSystem.IsWindows() ? "Windows"
                : OperatingSystem.IsMacOS() ? "macOS"
                : "Linux",
            ["arch"] = RuntimeInformation.OSArchitecture.ToString(),
            ["version"] = SafeVersion(runningVersion),
            ["channel"] = AppConstants.Profile.Name,
        };
        // Extra context is filtered through a closed value list. Unknown keys, and known keys with
        // other values, are silently dropped.
        foreach (var (key, value) in ExtraContext())
        {
            if (key == "engine" && value is "gigaam" or "whisper" or "default")
            {
                context[key] = value;
            }
            else if (key == "dictation" && value is "true" or "false")
            {
                context[key] = value;
            }
        }
        return context;
    }

    // Deliberately coarse: an exception MESSAGE routinely embeds a local path, and a DLL load
    // failure names its directory. Only the type ever reaches the paired payload.
    private static string? SafeException(string? value) => value is
        "System.AccessViolationException" or "System.InvalidOperationException" or
        "System.OutOfMemoryException" or "System.IO.IOException" or "System.ArgumentException" or
        "System.NullReferenceException" or "System.TimeoutException" or
        "System.Threading.Tasks.TaskCanceledException"
        ? value
        : null;

    /// <summary>
    /// Suffixes after '-' or '+' are cut before parsing, so "1.4.2-beta+abc" becomes "1.4.2". Null,
    /// empty or unparsable input gives "?".
    /// </summary>
    private static string? SafeVersion(string? value) =>
        Version.TryParse(value?.Split('-', '+')[0], out var parsed) ? parsed.ToString() : "?";

    /// <summary>
    /// Closed allow-list everywhere: the context crosses both the row-persistence and the
    /// message-rendering trust boundary.
    /// </summary>
    private static string SafeContext(string? context)
    {
        var safe = new Dictionary<string, string>();
        try
        {
            // Malformed JSON or non-string values end in an empty object, and keys accepted before
            // the failure are dropped too.
            var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(context ?? "{}");
            if (parsed is not null)
            {
                foreach (var (key, rawValue) in parsed)
                {
                    if (key is "version" or "crashedVersion")
                    {
                        safe[key] = SafeVersion(rawValue);
                    }
                    else if (key == "exception" && SafeException(rawValue) is { } exceptionType)
                    {
                        safe[key] = exceptionType;
                    }
                    else if (key == "os" && rawValue is "Windows" or "macOS" or "Linux"
                             || key == "arch" && rawValue is "X64" or "X86" or "Arm64" or "Arm"
                             || key == "channel" && rawValue is "production" or "msk" or "contour" or "staging"
                             || key == "engine" && rawValue is "whisper" or "gigaam" or "default"
                             || key is "dictation" or "wasRecording" && rawValue is "true" or "false"
                             || key == "detectedBy" && rawValue == "sessionMarker")
                    {
                        safe[key] = rawValue;
                    }
                    else if (key == "sessionSeconds"
                             && long.TryParse(rawValue, out long seconds)
                             && seconds >= 0)
                    {
                        // >1 year is a clock discontinuity, not an operational signal.
                        safe[key] = Math.Min(seconds, 365L * 24 * 3600).ToString(CultureInfo.InvariantCulture);
                    }
                }
            }
        }
        catch (JsonException) { }
        // Keys outside the allow-list never appear in the result, even when the input carried
        // them.
        return JsonSerializer.Serialize(safe);
    }

    public async Task<int> DrainAsync(CancellationToken cancellationToken)
    {
        if (!IsEnabled())
        {
            return 0;
        }
        // Only one drain runs at a time: a second caller gets 0 instead of waiting, and the flag
        // is cleared in finally so a failed or canceled drain doesn't block later ones.
        if (Interlocked.Exchange(ref _draining, 1) != 0)
        {
            return 0;
        }
        try
        {
            DateTimeOffset now = Now();
            // Entries with no NotBefore are due at once. At most MaxPerDrain (5) are taken per
            // call, in queue order, so a large backlog goes out over several drains.
            List<DiagnosticsQueueEntry> due = _queue.Entries
                .Where(e => (e.NotBefore ?? DateTimeOffset.MinValue) <= now)
                .Take(MaxPerDrain)
                .ToList();

            int sent = 0;
            foreach (DiagnosticsQueueEntry entry in due)
            {
                // Re-check per entry, matching DiagnosticsReporter: a diagnostics-switch flip off
                // mid-batch must stop sending the remaining entries.
                if (!IsEnabled())
                {
                    break;
                }
                Outcome outcome = await SendAsync(entry, cancellationToken).ConfigureAwait(false);
                if (outcome == Outcome.Sent)
                {
                    sent++;
                }
                // Stop ends the batch without touching the rest, while Dropped and RetryLater go
                // on to the next entry. Only Sent adds to the returned count.
                if (outcome == Outcome.Stop)
                {
                    break;
                }
            }
            return sent;
        }
        catch (OperationCanceledException)
        {
            // A canceled drain reports 0 even if some entries went out before the cancellation.
            return 0;
        }
        finally
        {
            Volatile.Write(ref _draining, 0);
        }
    }

    public enum Outcome
    {
        Sent,
        Dropped,
        RetryLater,
        Stop,
    }
}
