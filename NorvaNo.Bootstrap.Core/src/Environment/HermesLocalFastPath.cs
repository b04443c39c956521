namespace NorvaNo.Bootstrap.Core.Environment;

public sealed record HermesLocalFastPathPlan
{
    public const string DelegationModel_OAuthPrimaryWithLocalFallback = "oauth_primary_with_local_fallback";

    public bool RegisterLocalProvider { get; init; }

    /// <summary>
    /// Defaults to "norvano-local" when the plan does not set a name.
    /// </summary>
    public string ProviderName { get; init; } = "norvano-local";

    public bool DelegateToLocal { get; init; }

    public string? DelegationModel { get; init; }
}

public sealed record HermesLocalFastPathState
{
    public bool ConfigExists { get; init; }

    /// <summary>
    /// Defaults to an empty list rather than null, so callers can enumerate without a null check
    /// when no custom providers were found.
    /// </summary>
    public IReadOnlyList<string> CustomProviderNames { get; init; } = Array.Empty<string>();

    public bool OwnedProviderRegistered { get; init; }

    public string? DelegationBaseUrl { get; init; }

    public string? DelegationModel { get; init; }

    public bool DelegationRoutedLocal { get; init; }
}

public sealed record HermesLocalFastPathApplyResult
{
    public required HermesLocalFastPathOutcome Outcome { get; init; }

    public string? Message { get; init; }

    public string? SnapshotId { get; init; }

    public string? DetectedVersion { get; init; }

    public bool RestartRequired { get; init; }

    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> ValidationErrors { get; init; } = Array.Empty<string>();

    public IReadOnlyList<HermesFailoverOwnedKey> OwnedKeys { get; init; } = Array.Empty<HermesFailoverOwnedKey>();

    /// <summary>
    /// Only Applied and NoChange count as success; any other outcome
    /// reports failure, so a new outcome value stays a failure until it is added here.
    /// </summary>
    public bool Succeeded => Outcome is HermesLocalFastPathOutcome.Applied or HermesLocalFastPathOutcome.NoChange;
}
