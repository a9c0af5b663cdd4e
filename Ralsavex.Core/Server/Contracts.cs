/*
 * Diagnostics contracts: a report the client sends, with optional gzip-compressed log bytes and
 * server URL, the server's reply to it, a daily summary of named counters, and an exception
 * carrying the server's optional retry delay. Only the reply pins its JSON names to snake_case,
 * while the report and summary take their names from the serializer's settings.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Ralsavex.Core.Server;

/// <summary>Structured browser/desktop bug report.</summary>
public sealed record DiagnosticsReport(
    string Kind,
    string Event,
    string Message,
    string Context,
    string AppVersion,
    byte[]? LogGzip = null,
    string? ServerUrl = null);

public sealed record DiagnosticsResponse(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("report_id")] long ReportId,
    [property: JsonPropertyName("signature")] string Signature,
    [property: JsonPropertyName("occurrence_count")] long OccurrenceCount);

/// <summary>Privacy-light aggregate counters. Sparse dictionaries keep schema evolution easy.</summary>
public sealed record DailyDiagnosticsSummary(
    string Day,
    string AppVersion,
    IReadOnlyDictionary<string, long> Counters);

/// <summary>Слишком много запросов (HTTP 429). RetryAfter — подсказка сервера Retry-After
/// (delta-seconds), если он его прислал; иначе null.</summary>
public sealed class ServerRateLimitedException : ServerClientException
{
    /// <summary>
    /// The message is fixed in Russian and the inner exception is always null, so only RetryAfter
    /// varies between instances.
    /// </summary>
    public ServerRateLimitedException(TimeSpan? retryAfter)
        : base("Сервер просит повторить позже (слишком много запросов).", null)
    {
        RetryAfter = retryAfter;
    }

    public TimeSpan? RetryAfter { get; }
}
