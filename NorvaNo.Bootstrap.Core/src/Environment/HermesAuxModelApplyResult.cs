namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// The outcome of applying one auxiliary model to the Hermes configuration: the outcome, message,
/// the pre-mutation snapshot id, detected version, whether a restart is required, warnings,
/// validation errors and the owned keys.
/// </summary>
public sealed record HermesAuxModelApplyResult
{
    /// <summary>
    /// Required, so no result can be built without stating an outcome.
    /// </summary>
    public required HermesAuxModelOutcome Outcome { get; init; }
    public string Message { get; init; } = string.Empty;
    public string? SnapshotId { get; init; }
    public string? DetectedVersion { get; init; }
    public bool RestartRequired { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ValidationErrors { get; init; } = Array.Empty<string>();
    public IReadOnlyList<HermesFailoverOwnedKey> OwnedKeys { get; init; } = Array.Empty<HermesFailoverOwnedKey>();

    /// <summary>
    /// True when the routing was applied or already matched.
    /// </summary>
    public bool Succeeded =>
        Outcome is HermesAuxModelOutcome.Applied
            or HermesAuxModelOutcome.NoChange;
}
