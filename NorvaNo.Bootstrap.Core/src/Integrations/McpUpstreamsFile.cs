using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.Integrations;

/// <summary>
/// On-disk schema for <c>&lt;data_dir&gt;/data/mcp-upstreams.json</c>.
///
/// Path construction lives in <see cref="M:NorvaNo.Bootstrap.Core.Environment.OpenClawService.GetNorvaNoDataDirectory"/>;
/// this class only owns the shape.
/// </summary>
public sealed record McpUpstreamsFile
{
    /// <summary>
    /// Always written as the constant schema URL; loading does not check the stored value.
    /// </summary>
    [JsonPropertyName("schema")]
    public required string Schema { get; init; }

    /// <summary>
    /// Always written as CurrentVersion; a file with another version still loads without checks.
    /// </summary>
    [JsonPropertyName("version")]
    public required int Version { get; init; }

    /// <summary>
    /// Keyed by instance id. Values are the per-instance policy + stdio
    /// subprocess spec.
    /// </summary>
    [JsonPropertyName("upstreams")]
    public required IReadOnlyDictionary<string, UpstreamRecord> Upstreams { get; init; }
}

/// <summary>
/// A single MCP upstream the gateway should reconnect to on next start.
/// </summary>
public sealed record UpstreamRecord
{
    /// <summary>Registry id, e.g. <c>"slack"</c>.</summary>
    [JsonPropertyName("integration_id")]
    public required string IntegrationId { get; init; }

    /// <summary>User-provided label, e.g. <c>"slack-team-eu"</c>.</summary>
    [JsonPropertyName("server_name")]
    public required string ServerName { get; init; }

    /// <summary>Registry's <c>name</c> field for the integration, e.g. <c>"Slack"</c>.</summary>
    [JsonPropertyName("display_name")]
    public required string DisplayName { get; init; }

    /// <summary>
    /// Stored as free text; nothing in this assembly validates it.
    /// </summary>
    [JsonPropertyName("transport")]
    public required string Transport { get; init; }

    /// <summary>The subprocess binary (e.g. <c>"npx"</c>, <c>"uvx"</c>).</summary>
    [JsonPropertyName("command")]
    public required string Command { get; init; }

    /// <summary>Positional arguments passed to <see cref="Command"/>.</summary>
    [JsonPropertyName("args")]
    public required IReadOnlyList<string> Args { get; init; }

    /// <summary>Subprocess env vars. Keys are env-var names; values are JSON nodes.</summary>
    [JsonPropertyName("env")]
    public required IReadOnlyDictionary<string, System.Text.Json.Nodes.JsonNode> Env { get; init; }

    /// <summary>Caller-supplied timestamp; this class does not stamp it.</summary>
    [JsonPropertyName("created_at")]
    public required string CreatedAt { get; init; }

    /// <summary>
    /// Kept as a plain string path; its existence is not checked on load or add.
    /// </summary>
    [JsonPropertyName("policy_file")]
    public required string PolicyFile { get; init; }

    /// <summary>
    /// Required like every other field, so a stored entry missing it fails deserialization and the
    /// whole registry then reads as empty.
    /// </summary>
    [JsonPropertyName("policy_template_id")]
    public required string PolicyTemplateId { get; init; }
}
