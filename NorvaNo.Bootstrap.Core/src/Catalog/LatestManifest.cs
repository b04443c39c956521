namespace NorvaNo.Bootstrap.Core.Catalog;

/// <summary>The signed catalog feed's <c>latest.json</c>: the version it currently serves.</summary>
public sealed record LatestManifest
{
    public required string Version { get; init; }
}
