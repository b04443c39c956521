/*
 * One walkthrough step as JSON. Id, title and body default to empty strings, while link and input
 * stay null when absent.
 */
using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.Walkthroughs;

public sealed record WalkthroughStep
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("title")]
    public string Title { get; init; } = "";

    [JsonPropertyName("body")]
    public string Body { get; init; } = "";

    [JsonPropertyName("link")]
    public WalkthroughLink? Link { get; init; }

    [JsonPropertyName("input")]
    public WalkthroughInput? Input { get; init; }
}
