namespace NorvaNo.Core;

/// <summary>
/// A known model provider as reported by the agent host.
/// </summary>
public sealed record HostKnownProvider
{
    public required string Provider { get; init; }
    public required string DisplayName { get; init; }
    public required string DefaultModel { get; init; }
    public string? ApiKeyUrl { get; init; }
    public string? ApiKeyGuide { get; init; }
    /// <summary>
    /// Defaults to empty, never null, when the host reports no models.
    /// </summary>
    public IReadOnlyList<HostKnownModel> Models { get; init; } = Array.Empty<HostKnownModel>();

    /// <summary>
    /// When true, the provider can be used without an API key.
    /// </summary>
    public bool Keyless { get; init; }

    /// <summary>Base URL of the provider's endpoint, when the host reports one.</summary>
    public string? BaseUrl { get; init; }

    public string? ManageUrl { get; init; }
}
