namespace NorvaNo.Core;

/// <summary>A model offered by a known provider.</summary>
public sealed record HostKnownModel
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
}
