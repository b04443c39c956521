using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.ActionItems;

/// <summary>
/// A button on an action item: <see cref="Kind"/> says what it does, <see cref="Target"/> what on.
/// </summary>
public sealed record ActionItemAction
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("label")]
    public string Label { get; init; } = "";

    [JsonPropertyName("kind")]
    public string Kind { get; init; } = "";

    [JsonPropertyName("target")]
    public string? Target { get; init; }

    [JsonPropertyName("primary")]
    public bool Primary { get; init; }
}
