/*
 * Immutable records that map a version feed's JSON, keyed by the lowercase names in the
 * attributes, onto a platform's latest and minimum versions, download details, an optional staged
 * rollout and an optional rollback target. VersionFeedResponse nests VersionRollout and
 * VersionRollback, and each record re-declares its positional parameters as init properties so
 * that the JsonPropertyName attributes sit on those properties.
 */
namespace Ralsavex.Core.Server;
using System.Text.Json.Serialization;

/// <summary>
/// Only the first five parameters must be given when constructing in code; every later field
/// defaults to null.
/// </summary>
public sealed record VersionFeedResponse(
    string Platform,
    string Latest,
    string Min,
    string Url,
    string Notes,
    int? Build = null,
    string? Published = null,
    VersionRollout? Rollout = null,
    string? Sha256 = null,
    IReadOnlyList<string>? Blocked = null,
    VersionRollback? Rollback = null,
    string? Source = null,
    string? Signature = null)
{
    [JsonPropertyName("platform")]
    public string Platform { get; init; } = Platform;

    [JsonPropertyName("latest")]
    public string Latest { get; init; } = Latest;

    [JsonPropertyName("min")]
    public string Min { get; init; } = Min;

    [JsonPropertyName("url")]
    public string Url { get; init; } = Url;

    [JsonPropertyName("notes")]
    public string Notes { get; init; } = Notes;

    [JsonPropertyName("build")]
    public int? Build { get; init; } = Build;

    [JsonPropertyName("published")]
    public string? Published { get; init; } = Published;

    [JsonPropertyName("rollout")]
    public VersionRollout? Rollout { get; init; } = Rollout;

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; init; } = Sha256;

    /// <summary>
    /// Null when the feed omits the key, which is distinct from an empty list.
    /// </summary>
    [JsonPropertyName("blocked")]
    public IReadOnlyList<string>? Blocked { get; init; } = Blocked;

    [JsonPropertyName("rollback")]
    public VersionRollback? Rollback { get; init; } = Rollback;

    [JsonPropertyName("source")]
    public string? Source { get; init; } = Source;

    [JsonPropertyName("signature")]
    public string? Signature { get; init; } = Signature;

    /// <summary>
    /// True only when Source is exactly "db"; the ordinal comparison is case-sensitive, so "DB" or
    /// a null Source gives false.
    /// </summary>
    public bool IsManaged => string.Equals(Source, "db", StringComparison.Ordinal);
}

/// <summary>
/// Percent is kept exactly as read, with no range check in this record.
/// </summary>
public sealed record VersionRollout(string Version, int Percent)
{
    [JsonPropertyName("version")]
    public string Version { get; init; } = Version;

    [JsonPropertyName("percent")]
    public int Percent { get; init; } = Percent;
}

/// <summary>
/// A rollback target the server names explicitly: its version, package address, SHA-256 and
/// signature. Every field may be missing; the update policy checks each before use.
/// </summary>
public sealed record VersionRollback(string? Version, string? Url, string? Sha256 = null, string? Signature = null)
{
    [JsonPropertyName("version")]
    public string? Version { get; init; } = Version;

    [JsonPropertyName("url")]
    public string? Url { get; init; } = Url;

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; init; } = Sha256;

    [JsonPropertyName("signature")]
    public string? Signature { get; init; } = Signature;
}
