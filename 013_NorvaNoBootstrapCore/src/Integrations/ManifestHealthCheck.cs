using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.Integrations;

/// <summary>
/// How a manifest says its upstream is checked after install.
/// </summary>
public sealed record ManifestHealthCheck
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "";

    [JsonPropertyName("endpoint")]
    public string? Endpoint { get; init; }

    [JsonPropertyName("tool")]
    public string? Tool { get; init; }
}
