using System.Text.Json.Serialization;

namespace NorvaNo.Bootstrap.Core.ActionItems;

/// <summary>
/// <c>{data}/selected-integrations.json</c>: the wizard's picks, installed later from the inbox.
/// </summary>
public sealed record SelectedIntegrationsFile
{
    [JsonPropertyName("version")]
    public int Version { get; init; } = 1;

    [JsonPropertyName("selected_at")]
    public string SelectedAt { get; init; } = "";

    [JsonPropertyName("integrations")]
    public IReadOnlyList<SelectedIntegration> Integrations { get; init; } = [];
}
