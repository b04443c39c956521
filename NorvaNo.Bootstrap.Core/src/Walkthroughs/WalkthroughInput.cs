using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.Walkthroughs;

/// <summary>
/// A step's input field. Kind is "text" or "secret"; the value is returned under Key.
/// </summary>
public sealed record WalkthroughInput
{
    [JsonPropertyName("key")]
    public string Key { get; init; } = "";

    [JsonPropertyName("label")]
    public string? Label { get; init; }

    [JsonPropertyName("kind")]
    public string? Kind { get; init; }

    [JsonPropertyName("required")]
    public bool Required { get; init; }
}
