/*
 * Request and response records whose JsonPropertyName attributes set the JSON keys, such as
 * app_version, when serialized with System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace Ralsavex.Core.Server;

public sealed record SupportTicketRequest(
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("app_version")] string AppVersion,
    [property: JsonPropertyName("platform")] string Platform);

public sealed record SupportTicketResponse(
    [property: JsonPropertyName("status")] string Status);
