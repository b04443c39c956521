using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.Integrations;

/// <summary>
/// A policy template from a manifest: either a default mode with per-tool modes, or a policy_file
/// (relative to the manifest's folder).
/// </summary>
public sealed record ManifestPolicyTemplate
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("recommended")]
    public bool Recommended { get; init; }

    [JsonPropertyName("default")]
    public string? Default { get; init; }

    [JsonPropertyName("tools")]
    public IReadOnlyDictionary<string, string>? Tools { get; init; }

    [JsonPropertyName("policy_file")]
    public string? PolicyFile { get; init; }
}
