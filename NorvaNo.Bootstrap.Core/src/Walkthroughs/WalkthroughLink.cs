using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.Walkthroughs;

/// <summary>
/// A step's link, opened in the OS browser. Only http and https urls pass validation.
/// </summary>
public sealed record WalkthroughLink
{
    [JsonPropertyName("url")]
    public string Url { get; init; } = "";

    [JsonPropertyName("label")]
    public string? Label { get; init; }
}
