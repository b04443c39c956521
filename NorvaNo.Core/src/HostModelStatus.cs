namespace NorvaNo.Core;

/// <summary>The agent host's model configuration state.</summary>
public sealed record HostModelStatus
{
    public string? DefaultModel { get; init; }
    public IReadOnlyList<string> MissingProviders { get; init; } = Array.Empty<string>();
    public bool IsFullyConfigured { get; init; }
}
