using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.Integrations;

/// <summary>
/// One row of catalog.json: what the picker shows, and where the manifest is with the SHA-256 it
/// must hash to.
/// </summary>
public sealed record CatalogEntry
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("display_name")]
    public string DisplayName { get; init; } = "";

    [JsonPropertyName("description")]
    public string Description { get; init; } = "";

    [JsonPropertyName("category")]
    public string Category { get; init; } = "";

    [JsonPropertyName("manifest_ref")]
    public string ManifestRef { get; init; } = "";

    [JsonPropertyName("manifest_sha256")]
    public string ManifestSha256 { get; init; } = "";
}
