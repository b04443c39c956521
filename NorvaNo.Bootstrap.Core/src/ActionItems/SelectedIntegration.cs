using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.ActionItems;

/// <summary>An integration the user picked in the setup wizard.</summary>
public sealed record SelectedIntegration
{
    [JsonPropertyName("catalog_id")]
    public string CatalogId { get; init; } = "";

    [JsonPropertyName("display_name")]
    public string DisplayName { get; init; } = "";
}
