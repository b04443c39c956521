/*
 * JSON shape of a walkthrough with lowercase property names. Missing strings default to empty and
 * missing steps to an empty list.
 */
using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.Walkthroughs;

public sealed record WalkthroughDefinition
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("title")]
    public string Title { get; init; } = "";

    [JsonPropertyName("subtitle")]
    public string? Subtitle { get; init; }

    [JsonPropertyName("steps")]
    public IReadOnlyList<WalkthroughStep> Steps { get; init; } = [];
}
