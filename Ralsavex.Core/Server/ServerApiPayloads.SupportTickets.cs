/*
 * Defines the support ticket sent to the server (message, app version and platform) and the single
 * status string returned in reply.
 */
using System.Text.Json.Serialization;

namespace Ralsavex.Core.Server;

public sealed record SupportTicketRequest(
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("app_version")] string AppVersion,
    [property: JsonPropertyName("platform")] string Platform);

public sealed record SupportTicketResponse(
    [property: JsonPropertyName("status")] string Status);
