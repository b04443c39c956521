namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// The policy Bootstrap wants for <c>agent.provider_routing</c> (openrouter.ai/docs/guides/routing).
/// A record so it diffs structurally; every nullable bool is tri-state.
/// </summary>
public sealed record HermesProviderRoutingPlan
{
    public bool Enabled { get; init; }
    public string? Sort { get; init; }
    /// <summary>
    /// Order, Only and Ignore have no initializer, so they are null unless the creator sets them.
    /// Unlike the result lists, they are not empty by default.
    /// </summary>
    public IReadOnlyList<string> Order { get; init; }
    public IReadOnlyList<string> Only { get; init; }
    public IReadOnlyList<string> Ignore { get; init; }
    public bool? RequireParameters { get; init; }
    public string? DataCollection { get; init; }
}

/// <summary>The parsed <c>agent.provider_routing</c> block plus the account's own OpenRouter state.</summary>
public sealed record HermesProviderRoutingState
{
    public bool ConfigExists { get; init; }
    /// <summary>
    /// Required so that every state says whether the account is set up, even when ConfigExists is
    /// false.
    /// </summary>
    public required bool OpenRouterConfigured { get; init; }
    public string? Sort { get; init; }
    /// <summary>
    /// As in the plan, these lists are null when left unset.
    /// </summary>
    public IReadOnlyList<string> Order { get; init; }
    public IReadOnlyList<string> Only { get; init; }
    public IReadOnlyList<string> Ignore { get; init; }
    public bool? RequireParameters { get; init; }
    public string? DataCollection { get; init; }
}

/// <summary>
/// Result of applying a provider-routing plan.
/// </summary>
public sealed record HermesProviderRoutingApplyResult
{
    public required HermesProviderRoutingOutcome Outcome { get; init; }
    public string? Message { get; init; }
    public string? SnapshotId { get; init; }
    public string? DetectedVersion { get; init; }
    public bool RestartRequired { get; init; }
    /// <summary>
    /// These lists default to empty, so readers can enumerate them without null checks.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = [];
    public IReadOnlyList<string> ValidationErrors { get; init; } = [];
    /// <summary>The YAML dot paths owned in the document.</summary>
    public IReadOnlyList<HermesFailoverOwnedKey> OwnedKeys { get; init; } = [];

    /// <summary>
    /// RolledBack counts as success alongside NoChange and Applied; every other outcome reports
    /// failure.
    /// </summary>
    public bool Succeeded => Outcome is HermesProviderRoutingOutcome.NoChange or
        HermesProviderRoutingOutcome.Applied or HermesProviderRoutingOutcome.RolledBack;
}
