using System.Text.Json;
using Ralsavex.Core.Server;

namespace Ralsavex.Core.Recovery;

/// <summary>
/// The sidecar contract for a recording folder — on-disk file NAMES and JSON shapes Swift and
/// C# must agree on. Two flavours share the `recording_<timestamp>_<name>` scheme:
///
///   _queued.marker  EMPTY, created on disk BEFORE the row → the durable "queued" trace (restart
///                   recovery can re-find it). Created empty; the row's id is derived from the
///                   timestamp by both platforms independently (uuid-v5 pinned by test).
///   _uploaded.marker EMPTY, created AFTER the response → completion.
///   _request.json   the serialized request (the recovery fallback).
///   _server.json    the origin URL string.
///
/// Server-origin normalization is <see cref="ServerOrigin.Normalize"/> — one canonical
/// implementation, same accept/reject verdicts and output as production
/// (<c>RecordingController.normalizeServerOrigin</c>).
/// </summary>
public sealed record RecordingSidecars(string Directory, string Timestamp)
{
    public string ServerPath => Path.Combine(Directory, $"recording_{Timestamp}_server.json");
    public string RequestPath => Path.Combine(Directory, $"recording_{Timestamp}_request.json");
    public string QueuedMarkerPath => Path.Combine(Directory, $"recording_{Timestamp}_queued.marker");
    public string UploadedMarkerPath => Path.Combine(Directory, $"recording_{Timestamp}_uploaded.marker");

    /// <summary>The per-job audio upload journal.</summary>
    public string AudioUploadPath => Path.Combine(Directory, $"recording_{Timestamp}_audio_upload.json");

    /// <summary>Terminal operator cancellation — silence/refusal by no-retry code is NOT cancellation.</summary>
    public string TerminalCanceledPath => Path.Combine(Directory, $"recording_{Timestamp}_cancelled.marker");

    /// <summary>Terminal media refusal (415/413/422) — keeps the raw WAVs for handoff.</summary>
    public string AudioRejectedMarkerPath => Path.Combine(Directory, $"recording_{Timestamp}_audio_rejected.marker");

    /// <summary>
    /// Derives the folder from the mic path (`…_<timestamp>_mic.wav[.raw.wav]` inside the folder).
    ///
    /// Requires the mic path's own `_mic` suffix — `EndsWith("_mic")` alone would let a STRIPPED
    /// system file (`…_<timestamp>_system.wav`) map a timestamp the mic path never held.
    /// </summary>
    public static RecordingSidecars? ForMicPath(string micPath)
    {
        var directory = Path.GetDirectoryName(micPath);
        // The last extension is removed first; a remaining `.wav.raw` from the `.raw.wav` form is
        // then removed too, so both forms reach the `_mic` suffix check.
        var stem = Path.GetFileNameWithoutExtension(micPath); // drops .wav
        if (stem.EndsWith(".wav.raw", StringComparison.Ordinal))
        {
            stem = stem[..^".wav.raw".Length]; // and the rest of .wav.raw.wav
        }
        if (string.IsNullOrEmpty(directory) || !stem.StartsWith("recording_", StringComparison.Ordinal)
            || !stem.EndsWith("_mic", StringComparison.Ordinal))
        {
            return null;
        }

        return new RecordingSidecars(
            directory,
            stem["recording_".Length..^"_mic".Length]);
    }

    /// <summary>Writes the origin normalized (no path/query/fragment/userinfo).</summary>
    public void WriteServerUrl(string serverUrl)
    {
        var origin = ServerOrigin.Normalize(serverUrl)
                     ?? throw new ArgumentException("Invalid server origin.", nameof(serverUrl));
        var tempPath = ServerPath + ".tmp";
        // Written to a temp file and then moved over the target, so a reader finds either the old
        // or the complete new file, not a partial one.
        File.WriteAllText(tempPath, JsonSerializer.Serialize(origin));
        File.Move(tempPath, ServerPath, overwrite: true);
    }

    /// <summary>Reads the origin back, null when missing/undecodable/non-normalizable.</summary>
    public string? TryReadServerUrl()
    {
        try
        {
            return File.Exists(ServerPath)
                ? ServerOrigin.Normalize(JsonSerializer.Deserialize<string>(File.ReadAllText(ServerPath)))
                : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void WriteRequest(TranscriptRequest request, string? serverUrl = null)
    {
        if (serverUrl is not null)
        {
            // The server sidecar is written first; if it throws, the request sidecar is left
            // unchanged.
            WriteServerUrl(serverUrl);
        }

        var tempPath = RequestPath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(request, ServerClientJson.Options));
        // Same temp-then-move replacement as the server sidecar.
        File.Move(tempPath, RequestPath, overwrite: true);
    }

    /// <summary>Writes the uploaded marker holding the server's transcript id, temp-then-move as above.</summary>
    public void WriteUploadedMarker(int transcriptId)
    {
        var tempPath = UploadedMarkerPath + ".tmp";
        File.WriteAllText(tempPath, transcriptId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        File.Move(tempPath, UploadedMarkerPath, overwrite: true);
    }

    /// <summary>
    /// Reads the request sidecar, LENIENT shape: null when the file is missing, undecodable or
    /// could not be read right now (an <see cref="IOException"/>). Callers that must tell a
    /// transient read failure apart from corruption use <see cref="ReadRequestUnlessCorrupt"/>.
    /// </summary>
    public TranscriptRequest? TryReadRequest()
    {
        try
        {
            return ReadRequestUnlessCorrupt();
        }
        catch (IOException)
        {
            // Any IOException, including a missing directory, is treated as transient here;
            // UnauthorizedAccessException is not caught and propagates.
            return null; // transient — caller may retry next scan
        }
    }

    /// <summary>
    /// Reads the request sidecar: null when the file is missing or undecodable; an
    /// <see cref="IOException"/> (a transiently unreadable file) is NOT caught and propagates,
    /// so the caller can skip this scan and retry on the next one.
    /// </summary>
    public TranscriptRequest? ReadRequestUnlessCorrupt()
    {
        try
        {
            return File.Exists(RequestPath)
                ? JsonSerializer.Deserialize<TranscriptRequest>(
                    File.ReadAllText(RequestPath), ServerClientJson.Options)
                : null;
        }
        catch (JsonException)
        {
            // Only malformed JSON counts as corrupt; a file whose JSON is `null` also returns null
            // here.
            return null; // genuinely corrupt
        }
    }

    /// <summary>
    /// The raw-WAV deletion gate, extracted pure so it can be tested directly.
    /// DELETE the raw mic/system WAVs after a successful complete response ONLY when the
    /// setting is OFF, OR when ON and a non-empty merged recording exists — so "keep" can never
    /// leave the operator with nothing.
    /// </summary>
    public static bool MayDeleteRawWavs(string? mergedAudioPath, bool keepAudioAfterProcessing)
    {
        if (!keepAudioAfterProcessing)
        {
            // With the keep setting off, deletion does not depend on the merged file at all.
            return true;
        }

        try
        {
            // A null path, a missing file or a zero-length merged file all block deletion.
            return mergedAudioPath is not null
                   && File.Exists(mergedAudioPath)
                   && new FileInfo(mergedAudioPath).Length > 0;
        }
        catch (IOException)
        {
            return false; // can't verify → don't delete
        }
    }
}
