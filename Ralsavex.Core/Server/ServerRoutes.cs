/*
 * The REST routes of the Ralsavex server, relative to its origin, in one place: the client sends
 * to them and the stand-in server (stubs/RalsavexServer, which links this file) answers on them.
 */
using System.Globalization;

namespace Ralsavex.Core.Server;

/// <summary>The server's REST routes, relative to its origin.</summary>
internal static class ServerRoutes
{
    public const string Health = "api/health";
    public const string PublicConfig = "api/public-config";
    public const string Pair = "api/devices/pair";
    public const string PairResult = "api/devices/pair/result";
    public const string Poll = "api/devices/poll";
    public const string Transcripts = "api/transcripts";
    public const string AudioUploads = "api/audio-uploads";
    public const string MyTranscripts = "api/my-transcripts";
    public const string MyTranscriptDownloadTemplate = "api/my-transcripts/{id}/download";
    public const string Diagnostics = "api/diagnostics/reports";
    public const string DiagnosticsSummary = "api/diagnostics/daily-summary";
    public const string SupportTickets = "api/support-tickets";
    public const string VersionFeed = "api/version/windows";

    public static string MyTranscriptDownload(int transcriptId) =>
        MyTranscriptDownloadTemplate.Replace("{id}", transcriptId.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
}
