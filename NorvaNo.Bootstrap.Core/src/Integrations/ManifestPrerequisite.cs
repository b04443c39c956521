using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.Integrations;

/// <summary>
/// A command-line program the integration needs on the machine (e.g. npx).
/// </summary>
public sealed record ManifestPrerequisite
{
    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("binary")]
    public string Binary { get; init; } = "";

    [JsonPropertyName("help_url")]
    public string? HelpUrl { get; init; }
}
