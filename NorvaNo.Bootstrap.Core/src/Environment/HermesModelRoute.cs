namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>One Hermes model route: an alias pinned to a model at a provider, optionally at a base URL.</summary>
public sealed record HermesModelRoute
{
    public required string Alias { get; init; }

    public required string Model { get; init; }

    public required string Provider { get; init; }

    /// <summary>
    /// Null or blank means no base_url is written for this route.
    /// </summary>
    public string? BaseUrl { get; init; }
}
