using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using NorvaNo.Common.Security;

namespace NorvaNo.McpBridge;

/// <summary>
/// Posts governed tool requests to the gateway's <c>/api/tools/...</c> routes, signed with
/// AgentAuth: HMAC-SHA256 over <c>{agentId}:{timestamp}:{nonce}</c>, keyed by the UTF-8 of the
/// agent's SecretHash (hex SHA-256 of its secret), as the gateway's McpBridgeAgentSeeder stores it.
/// </summary>
public sealed class BridgeGatewayClient
{
    private readonly HttpClient _http;
    private readonly string _agentId;
    private readonly byte[] _signingKey;

    public BridgeGatewayClient(Uri gatewayUrl, string agentId, string agentSecret)
    {
        // The gateway holds a call that waits for approval for its stall window before it answers.
        _http = new HttpClient { BaseAddress = gatewayUrl, Timeout = Timeout.InfiniteTimeSpan };
        _agentId = agentId;
        _signingKey = Encoding.UTF8.GetBytes(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(agentSecret))));
    }

    /// <summary>POST /api/tools/{route}: the status code and the gateway's ToolDecisionResult (null when the body is not one).</summary>
    internal async Task<(HttpStatusCode Status, JsonObject? Result)> PostToolAsync(
        string route, string intent, Dictionary<string, string> parameters, CancellationToken cancellationToken)
    {
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
        var nonce = Guid.NewGuid().ToString("N");
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/tools/" + route)
        {
            Content = JsonContent.Create(new JsonObject
            {
                ["correlationId"] = Guid.NewGuid().ToString("N"),
                ["intent"] = intent,
                ["parameters"] = new JsonObject(parameters.Select(p => KeyValuePair.Create(p.Key, (JsonNode?)p.Value))),
            }),
        };
        request.Headers.Add("X-Agent-Id", _agentId);
        request.Headers.Add("X-Agent-Timestamp", timestamp);
        request.Headers.Add("X-Agent-Nonce", nonce);
        request.Headers.Add("X-Agent-Signature", HmacSigner.Sign($"{_agentId}:{timestamp}:{nonce}", _signingKey));
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        JsonObject? result = null;
        try
        {
            result = JsonNode.Parse(body) as JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
        }
        return (response.StatusCode, result);
    }
}
