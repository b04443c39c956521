/*
 * Maps the catalog's snake_case JSON keys onto init-only record properties for System.Text.Json
 * deserialization.
 */
using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.Integrations;

/// <summary>
/// On-disk shape of the curated model catalog.
/// </summary>
public sealed record CatalogRoot
{
    [JsonPropertyName("schema")]
    public string? Schema { get; init; }

    [JsonPropertyName("version")]
    public int Version { get; init; }

    [JsonPropertyName("generated_at")]
    public string? GeneratedAt { get; init; }

    [JsonPropertyName("generator")]
    public string? Generator { get; init; }

    /// <summary>
    /// Starts as an empty array, so a catalog JSON lacking the entries key still yields a non-null
    /// list.
    /// </summary>
    [JsonPropertyName("entries")]
    public IReadOnlyList<CatalogEntry> Entries { get; init; } = Array.Empty<CatalogEntry>();
}
