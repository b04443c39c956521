/*
 * Immutable rule description whose five required members must be set when it is constructed; the
 * other settings are optional and default to false, null or empty lists.
 */
namespace NorvaNo.Bootstrap.Core.Environment;

public sealed record HardeningRule
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required HardeningStyle Style { get; init; }
    public required string Rationale { get; init; }
    public required string ReloadTier { get; init; }
    public bool Relaxable { get; init; }
    public bool OptIn { get; init; }
    /// <summary>
    /// When a rule is built without these, the empty-array defaults give empty lists rather than
    /// null.
    /// </summary>
    public IReadOnlyList<HardeningAssignment> Assignments { get; init; } = Array.Empty<HardeningAssignment>();
    public IReadOnlyList<string> RemovePaths { get; init; } = Array.Empty<string>();
    public string? FloorPath { get; init; }
    public IReadOnlyList<string> StrictnessOrder { get; init; } = Array.Empty<string>();
    public string? FloorValue { get; init; }
    /// <summary>
    /// Left unset, FloorComparison and WatchTrigger take their enum's zero value.
    /// </summary>
    public FloorComparison FloorComparison { get; init; }
    public string? WatchPath { get; init; }
    public DriftWatchTrigger WatchTrigger { get; init; }
    public string? WatchStringValue { get; init; }
    public string? RecommendPath { get; init; }
    public string? DocUrl { get; init; }
}
