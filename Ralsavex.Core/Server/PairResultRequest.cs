/*
 * Asks for a pairing outcome by code, with the install ID required here.
 */
using System.Text.Json.Serialization;

namespace Ralsavex.Core.Server;

public sealed record PairResultRequest(
    [property: JsonPropertyName("code")]
    string Code,
    [property: JsonPropertyName("install_id")]
    string InstallId
);
