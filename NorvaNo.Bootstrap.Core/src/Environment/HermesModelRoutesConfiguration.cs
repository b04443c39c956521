/*
 * Immutable record reporting how applying model routes ended; Outcome must be set, and the list
 * properties default to empty arrays rather than null.
 */
using System.Text.Json.Nodes;

namespace NorvaNo.Bootstrap.Core.Environment;

public sealed record HermesModelRoutesApplyResult
{
    public required HermesModelRoutesOutcome Outcome { get; init; }
    public string Message { get; init; }
    public string SnapshotId { get; init; }
    public string DetectedVersion { get; init; }
    public bool RestartRequired { get; init; }
    public int RouteCount { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ValidationErrors { get; init; } = Array.Empty<string>();
    public IReadOnlyList<HermesFailoverOwnedKey> OwnedKeys { get; init; } = Array.Empty<HermesFailoverOwnedKey>();
    /// <summary>
    /// Applied and NoChange both count as success, so a run that changed nothing still reports
    /// true; any other outcome gives false.
    /// </summary>
    public bool Succeeded => Outcome is HermesModelRoutesOutcome.Applied or HermesModelRoutesOutcome.NoChange;
}
