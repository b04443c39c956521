/*
 * Records and an enum that carry Hermes context-compression settings: a desired plan, the current
 * state with its resolved context length, and the result of applying a plan. Each tuning value is
 * nullable, so an absent setting stays distinct from a set one. ContextLengthResolution builds its
 * user-facing note from the kind of resolution through its factory methods.
 * HermesContextHygieneApplyResult treats only two outcomes as success.
 */
namespace NorvaNo.Bootstrap.Core.Environment;

public sealed record HermesContextHygienePlan
{
    public bool Enabled { get; init; }

    public double? Threshold { get; init; }

    public double? TargetRatio { get; init; }

    public int? ProtectFirstN { get; init; }

    public int? ProtectLastN { get; init; }

    public int? HardMessageLimit { get; init; }
}

/// <summary>
/// Value is filled for Explicit and BelowMinimum and null for Unresolved; the factories keep Kind,
/// Value and Note consistent.
/// </summary>
public sealed record ContextLengthResolution
{
    public required ContextLengthKind Kind { get; init; }

    public int? Value { get; init; }

    public required string Note { get; init; }

    /// <summary>
    /// N0 adds group separators with no decimals, so 128000 shows as "128,000" under an English
    /// culture.
    /// </summary>
    public static ContextLengthResolution Explicit(int value)
        => new()
        {
            Kind = ContextLengthKind.Explicit,
            Value = value,
            Note = $"Context length is set to {value:N0} tokens in config.yaml; the threshold is a fraction of this.",
        };

    /// <summary>
    /// The too-small value is still kept in Value so callers and the note can show what config.yaml
    /// holds.
    /// </summary>
    public static ContextLengthResolution BelowMinimum(int value)
        => new()
        {
            Kind = ContextLengthKind.BelowMinimum,
            Value = value,
            Note =
                $"config.yaml sets context length to {value:N0}, below Hermes's minimum of {HermesContextHygieneTuner.MinimumContextLength:N0} - Hermes would fail to start the agent.",
        };

    public static ContextLengthResolution Unresolved()
        => new()
        {
            Kind = ContextLengthKind.Unresolved,
            Value = null,
            Note =
                "No explicit context length is set; Hermes auto-detects it at runtime, so NorvaNo cannot show the exact value. The threshold is a fraction of that auto-detected window.",
        };
}

public sealed record HermesContextHygieneState
{
    public bool ConfigExists { get; init; }

    /// <summary>The configured context-compression engine.</summary>
    public string? Engine { get; init; }

    /// <summary>True when <see cref="Engine" /> is one of Hermes's native compressors.</summary>
    public bool EngineIsCompressor => HermesContextHygieneTuner.EngineIsCompressor(Engine);

    /// <summary>
    ///     Whether the compressor is enabled. Defaults to true.
    /// </summary>
    public bool CompressionEnabled { get; init; } = true;

    public double? Threshold { get; init; }

    public double? TargetRatio { get; init; }

    public int? ProtectFirstN { get; init; }

    public int? ProtectLastN { get; init; }

    public int? HardMessageLimit { get; init; }

    /// <summary>
    /// Required, so every state carries a resolution, even when the length is Unresolved.
    /// </summary>
    public required ContextLengthResolution ContextLength { get; init; }
}

/// <summary>
/// Only Applied and NoChange count as success in HermesContextHygieneApplyResult.Succeeded; every
/// other member is a failure or a refusal.
/// </summary>
public enum HermesContextHygieneOutcome
{
    Applied,
    NoChange,
    Reverted,
    ValidationFailed,
    EngineNotCompressor,
    VersionUndetected,
    VersionUnsupported,
    WriteFailed,
}

public sealed record HermesContextHygieneApplyResult
{
    public required HermesContextHygieneOutcome Outcome { get; init; }

    public string? Message { get; init; }

    public string? SnapshotId { get; init; }

    public string? DetectedVersion { get; init; }

    public bool RestartRequired { get; init; }

    /// <summary>
    /// The lists default to empty arrays, so callers can enumerate them without null checks unless
    /// an initializer sets null.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> ValidationErrors { get; init; } = Array.Empty<string>();

    public IReadOnlyList<HermesFailoverOwnedKey> OwnedKeys { get; init; } = Array.Empty<HermesFailoverOwnedKey>();

    /// <summary>
    /// True when the settings were applied or already matched.
    /// </summary>
    public bool Succeeded => Outcome is HermesContextHygieneOutcome.Applied
        or HermesContextHygieneOutcome.NoChange;
}
