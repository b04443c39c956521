/*
 * Sends tool-call approval lookups and audit events to a gateway over HTTP, with an admin key
 * header set once in the constructor and sent on every request. FindOrCreateApprovalAsync posts
 * the tool name, the canonical arguments JSON and its hash, then maps the reply into an
 * ApprovalDecision. PostAuditEventAsync posts an audit record and returns nothing. Both serialize
 * through the source-generated ProxyJsonContext, whose records fix the snake_case field names, and
 * both throw when the gateway returns a non-success status.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace NorvaNo.McpProxy;

/// <summary>
/// Wire shapes exchanged with the gateway's proposal and audit endpoints.
/// </summary>
public sealed class ProxyGatewayClient
{
    private readonly HttpClient _http;

    public ProxyGatewayClient(Uri gatewayUrl, string adminKey)
    {
        // Because both request paths begin with a slash, they replace any path already in
        // gatewayUrl instead of being appended to it.
        _http = new HttpClient { BaseAddress = gatewayUrl };
        _http.DefaultRequestHeaders.Add("X-Admin-Key", adminKey);
    }

    /// <summary>POST /api/proxy/approvals: the one approval for this tool and arguments hash.</summary>
    internal async Task<ApprovalDecision> FindOrCreateApprovalAsync(
        string toolName, string argumentsCanonicalJson, string argumentsHash, CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsJsonAsync(
            "/api/proxy/approvals",
            new FindOrCreateBody(toolName, argumentsCanonicalJson, argumentsHash),
            ProxyJsonContext.Default.FindOrCreateBody,
            cancellationToken).ConfigureAwait(false);
        // A non-success status throws HttpRequestException before the body is read, so callers
        // never receive a decision built from an error response.
        response.EnsureSuccessStatusCode();
        var reply = await response.Content.ReadFromJsonAsync(ProxyJsonContext.Default.FindOrCreateResponse, cancellationToken).ConfigureAwait(false);
        // A null reply gives a null status, an empty approval id and a null expiry. An expires_at
        // value that is missing or cannot be parsed also becomes null rather than throwing.
        return new ApprovalDecision(
            reply?.Status,
            reply?.ApprovalId ?? "",
            DateTimeOffset.TryParse(reply?.ExpiresAt, out var expiresAt) ? expiresAt : null);
    }

    /// <summary>POST /api/proxy/audit/event.</summary>
    internal async Task PostAuditEventAsync(AuditBody body, CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsJsonAsync(
            "/api/proxy/audit/event", body, ProxyJsonContext.Default.AuditBody, cancellationToken).ConfigureAwait(false);
        // The response body is ignored, and only the status code is checked.
        response.EnsureSuccessStatusCode();
    }

    internal sealed record FindOrCreateBody(
        [property: JsonPropertyName("tool_name")] string ToolName,
        [property: JsonPropertyName("arguments_canonical_json")] string ArgumentsCanonicalJson,
        [property: JsonPropertyName("arguments_hash")] string ArgumentsHash);

    internal sealed record FindOrCreateResponse(
        [property: JsonPropertyName("status")] string? Status,
        [property: JsonPropertyName("approval_id")] string? ApprovalId,
        [property: JsonPropertyName("expires_at")] string? ExpiresAt);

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
