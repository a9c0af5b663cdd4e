/*
 * Health-check reply holding only the server's status string from JSON "status".
 */
using System.Text.Json.Serialization;

namespace Ralsavex.Core.Server;

public sealed record HealthResponse([property: JsonPropertyName("status")] string Status);
