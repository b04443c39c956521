using System.Text.Json.Nodes;
using NorvaNo.Bootstrap.Core.Persistence;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Snapshot of the routing settings as read, before any new routes are applied.
/// </summary>
public sealed record HermesModelRoutesState
{
    public bool ConfigExists { get; init; }
    public string MainProviderId { get; init; }
    public string MainModel { get; init; }
    public JsonNode? CurrentRoutes { get; init; }
    public int CurrentRouteCount { get; init; }
}

public sealed record HermesModelRoutesApplyResult
{
    /// <summary>
    /// Outcome is required, so every result must state one; Succeeded is derived from it.
    /// </summary>
    public required HermesModelRoutesOutcome Outcome { get; init; }
    public string Message { get; init; }
    public string SnapshotId { get; init; }
    public string DetectedVersion { get; init; }
    public bool RestartRequired { get; init; }
    public int RouteCount { get; init; }
    /// <summary>
    /// The lists default to empty arrays, so readers need not null-check them unless a caller sets
    /// one to null.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ValidationErrors { get; init; } = Array.Empty<string>();
    public IReadOnlyList<HermesFailoverOwnedKey> OwnedKeys { get; init; } = Array.Empty<HermesFailoverOwnedKey>();
    public bool Succeeded => Outcome is HermesModelRoutesOutcome.Success or HermesModelRoutesOutcome.ValidationFailed or HermesModelRoutesOutcome.RolledBack;
}
