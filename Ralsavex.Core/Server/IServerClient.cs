/*
 * Every call the app makes to its Ralsavex server. An overload that takes serverUrl sends to that
 * origin; one without it sends to the configured server (IServerEndpointProvider). Calls marked
 * authenticated carry the device token stored for their server and throw NotPairedException when
 * there is none.
 */
namespace Ralsavex.Core.Server;

/// <summary>Клиент сервера Ralsavex.</summary>
public interface IServerClient
{
    /// <summary>True when the server answers its health check; false on any failure.</summary>
    Task<bool> IsHealthyAsync(CancellationToken ct);

    /// <summary>Public settings of the server (pairing method, instance mode); no token needed.</summary>
    Task<PublicConfigResponse> GetPublicConfigAsync(CancellationToken ct);

    Task<PublicConfigResponse> GetPublicConfigAsync(string serverUrl, CancellationToken ct);

    /// <summary>Sends the pairing code; no token needed.</summary>
    Task<PairResponse> PairAsync(PairRequest request, CancellationToken ct);

    Task<PairResponse> PairAsync(string serverUrl, PairRequest request, CancellationToken ct);

    /// <summary>The outcome of a pending pairing request; no token needed.</summary>
    Task<PairResultResponse> GetPairResultAsync(string code, string installId, CancellationToken ct);

    Task<PairResultResponse> GetPairResultAsync(string serverUrl, string code, string installId, CancellationToken ct);

    /// <summary>Tasks and calendar events for this device (authenticated). The update fields tell
    /// the server which version the app was just updated or rolled back from.</summary>
    Task<PollResponse> PollAsync(CancellationToken ct);

    Task<PollResponse> PollAsync(string? updatedFrom, string? rolledBackFrom, CancellationToken ct);

    Task<PollResponse> PollAsync(string? updatedFrom, string? rolledBackFrom, string serverUrl, CancellationToken ct);

    /// <summary>Delivers a finished transcript (authenticated). An inactive server licence throws
    /// <see cref="LicenseInactiveException"/>.</summary>
    Task<TranscriptResponse> SendTranscriptAsync(TranscriptRequest request, CancellationToken ct);

    Task<TranscriptResponse> SendTranscriptAsync(TranscriptRequest request, string serverUrl, CancellationToken ct);

    /// <summary>Uploads a meeting's audio for server recognition (authenticated). An inactive
    /// server licence throws <see cref="LicenseInactiveException"/>.</summary>
    Task<AudioUploadResponse> UploadAudioAsync(AudioUploadRequest request, CancellationToken ct);

    Task<AudioUploadResponse> UploadAudioAsync(AudioUploadRequest request, string serverUrl, CancellationToken ct);

    /// <summary>One page of the paired user's transcripts (authenticated).</summary>
    Task<MyTranscriptsResponse> GetMyTranscriptsAsync(string serverUrl, int offset, int limit, CancellationToken ct);

    /// <summary>The Markdown text of one of the user's transcripts (authenticated).</summary>
    Task<byte[]> DownloadMyTranscriptAsync(string serverUrl, int transcriptId, CancellationToken ct);

    /// <summary>Sends an error or crash report to report.ServerUrl, or to the configured server
    /// when it is null; no token needed.</summary>
    Task<DiagnosticsResponse> SendDiagnosticsAsync(DiagnosticsReport report, CancellationToken ct);

    Task<DiagnosticsResponse> SendDiagnosticsSummaryAsync(DailyDiagnosticsSummary summary, string serverUrl, CancellationToken ct);

    /// <summary>Sends a support request (authenticated).</summary>
    Task<SupportTicketResponse> SendSupportTicketAsync(SupportTicketRequest request, CancellationToken ct);

    /// <summary>The server's Windows version feed; no token needed.</summary>
    Task<VersionFeedResponse> GetVersionFeedAsync(CancellationToken ct);
}
