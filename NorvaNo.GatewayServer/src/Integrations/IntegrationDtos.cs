/*
 * Request-body records for the integration and proxy endpoints, each bound from snake_case JSON
 * keys through JsonPropertyName attributes. Required text fields start as empty strings, so an
 * omitted key deserializes to "" rather than null and cannot be told apart from an explicit empty
 * value; optional fields are nullable and stay null when absent.
 */
using System.Text.Json.Serialization;

namespace NorvaNo.GatewayServer.Integrations;

/// <summary>POST /api/integrations/install body.</summary>
public sealed record InstallRequest
{
    [JsonPropertyName("catalog_id")]
    public string CatalogId { get; init; } = "";

    [JsonPropertyName("server_name")]
    public string? ServerName { get; init; }

    /// <summary>
    /// Null when the key is absent, which is distinct from an empty JSON object deserializing to an
    /// empty dictionary.
    /// </summary>
    [JsonPropertyName("config")]
    public Dictionary<string, string>? Config { get; init; }

    [JsonPropertyName("policy_template_id")]
    public string? PolicyTemplateId { get; init; }

    /// <summary>
    /// Null when absent, which is distinct from an empty array meaning an explicitly empty list.
    /// </summary>
    [JsonPropertyName("granted_hosts")]
    public IReadOnlyList<string>? GrantedHosts { get; init; }
}

/// <summary>POST /api/integrations/prerequisites/install body.</summary>
public sealed record InstallPrerequisiteRequest
{
    [JsonPropertyName("kind")]
    public string Kind { get; init; } = "";
}

/// <summary>POST /api/integrations/import body.</summary>
public sealed record ImportCandidateRequest
{
    [JsonPropertyName("path")]
    public string Path { get; init; } = "";
}

/// <summary>POST /api/integrations/oauth/walkthrough body.</summary>
public sealed record OAuthWalkthroughRequest
{
    [JsonPropertyName("integration_display_name")]
    public string IntegrationDisplayName { get; init; } = "";
}

/// <summary>POST /api/proxy/approvals body.</summary>
public sealed record FindOrCreateApprovalRequest
{
    [JsonPropertyName("tool_name")]
    public string ToolName { get; init; } = "";

    /// <summary>
    /// The client supplies both the canonical JSON and its hash; this record does not relate or
    /// check them.
    /// </summary>
    [JsonPropertyName("arguments_canonical_json")]
    public string ArgumentsCanonicalJson { get; init; } = "";

    [JsonPropertyName("arguments_hash")]
    public string ArgumentsHash { get; init; } = "";
}

/// <summary>POST /api/proxy/policy/update body. <c>tools</c> is null when absent from the body.</summary>
public sealed record UpdatePolicyRequest
{
    /// <summary>
    /// Maps the JSON key "default", which is a C# keyword, onto a property with a legal name.
    /// </summary>
    [JsonPropertyName("default")]
    public string Default { get; init; } = "";

    [JsonPropertyName("tools")]
    public Dictionary<string, string>? Tools { get; init; }
}

/// <summary>POST /api/proxy/audit/event body.</summary>
public sealed record ProxyAuditEventRequest
{
    [JsonPropertyName("event_type")]
    public string EventType { get; init; } = "";

    [JsonPropertyName("correlation_id")]
    public string CorrelationId { get; init; } = "";

    [JsonPropertyName("message")]
    public string Message { get; init; } = "";

    [JsonPropertyName("tool_name")]
    public string? ToolName { get; init; }

    [JsonPropertyName("canonical_action_hash")]
    public string? CanonicalActionHash { get; init; }
}
