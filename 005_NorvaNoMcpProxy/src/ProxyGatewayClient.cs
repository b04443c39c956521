using System.Text.Json.Serialization;

namespace NorvaNo.McpProxy;

/// <summary>
/// Wire shapes exchanged with the gateway's proposal and audit endpoints.
/// </summary>
public sealed class ProxyGatewayClient
{
    /// <summary>
    /// Explicit names keep snake_case on the wire.
    /// </summary>
    internal sealed record FindOrCreateBody(
        [property: JsonPropertyName("tool_name")] string ToolName,
        [property: JsonPropertyName("arguments_canonical_json")] string ArgumentsCanonicalJson,
        [property: JsonPropertyName("arguments_hash")] string ArgumentsHash);

    /// <summary>
    /// Any field may be missing from the reply, so all are nullable; the expiry stays an unparsed
    /// string.
    /// </summary>
    internal sealed record FindOrCreateResponse(
        [property: JsonPropertyName("status")] string? Status,
        [property: JsonPropertyName("approval_id")] string? ApprovalId,
        [property: JsonPropertyName("expires_at")] string? ExpiresAt);

    /// <summary>
    /// Tool name and action hash may be null; the context's default options write them as JSON null
    /// rather than omitting them.
    /// </summary>
    internal sealed record AuditBody(
        [property: JsonPropertyName("event_type")] string EventType,
        [property: JsonPropertyName("correlation_id")] string CorrelationId,
        [property: JsonPropertyName("message")] string Message,
        [property: JsonPropertyName("tool_name")] string? ToolName,
        [property: JsonPropertyName("canonical_action_hash")] string? CanonicalActionHash);
}

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(ProxyGatewayClient.FindOrCreateBody))]
[JsonSerializable(typeof(ProxyGatewayClient.FindOrCreateResponse))]
[JsonSerializable(typeof(ProxyGatewayClient.AuditBody))]
internal sealed partial class ProxyJsonContext : JsonSerializerContext;
