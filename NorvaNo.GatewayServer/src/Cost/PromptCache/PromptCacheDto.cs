namespace NorvaNo.GatewayServer.Cost.PromptCache;

/// <summary>
/// Operator body for <c>PUT /admin/promptcache/settings</c>.
/// Every nullable field: <c>null</c> = "leave as-is in config".
/// </summary>
public sealed record PromptCacheSettingsUpdateRequest
{
    /// <summary>"off" | "report-only" | "enforce" (case-insensitive), or null.</summary>
    public string? Mode { get; init; }

    /// <summary>"5m" | "1h" (case-insensitive), or null.</summary>
    public string? ManualRetention { get; init; }

    /// <summary>Master keep-warm switch, or null to leave as-is.</summary>
    public bool? KeepWarmEnabled { get; init; }

    /// <summary>Kill-switch state requested with the settings update, or null to leave as-is.</summary>
    public bool? KillSwitchEngaged { get; init; }
}

/// <summary>
/// Operator body for <c>POST /admin/promptcache/kill-switch</c> — engage (true) or
/// clear (false) the kill switch.
/// </summary>
public sealed record PromptCacheKillSwitchRequest
{
    public bool Engaged { get; init; }
}

/// <summary>
/// One immutable cache-plan snapshot for an agent. Value fields that are absent are
/// carried as <c>null</c> here so the UI renders "—" instead of a defaulted value.
/// </summary>
public sealed record CachePlanDto
{
    /// <summary>
    /// Drives the other fields: when false, NotApplicableReason is the field meant to explain why,
    /// and the recommendation fields may carry nothing.
    /// </summary>
    public required bool Applicable { get; init; }
    public string? NotApplicableReason { get; init; }
    /// <summary>
    /// Text of the plan's confidence value, so renaming a confidence member changes the wire value
    /// the UI receives.
    /// </summary>
    public required string Confidence { get; init; }
    /// <summary>
    /// Retention goes out in config spelling via ToConfigValue, so it matches what the settings
    /// endpoint accepts; a null plan value stays null instead of throwing.
    /// </summary>
    public string? RecommendedRetention { get; init; }
    public string? RecommendedPruningTtl { get; init; }
    public required bool KeepWarmSupported { get; init; }
    public string? KeepWarmInterval { get; init; }
    public required string Rationale { get; init; }
    public int SampleRecords { get; init; }
    public int GapCount { get; init; }
    /// <summary>
    /// Fraction of the gaps between turns, expected in the range 0 to 1; e.g. 3 of 12 gaps within 5
    /// minutes gives 0.25.
    /// </summary>
    public double GapFracWithin5m { get; init; }
    public double GapFracWithin60m { get; init; }
    public long AvgPromptTokens { get; init; }
    /// <summary>
    /// Cost fields stay nullable so a missing estimate reaches the UI as "—" instead of a
    /// misleading 0.00.
    /// </summary>
    public decimal? CostShortUsdPerTurn { get; init; }
    public decimal? CostLongUsdPerTurn { get; init; }
    public decimal? KeepWarmSavingsUsd { get; init; }
    public decimal? KeepWarmBeatCostUsd { get; init; }
    /// <summary>
    /// Lets the UI show how stale the snapshot is, since a plan is never recomputed in place.
    /// </summary>
    public required DateTimeOffset ComputedAtUtc { get; init; }

    /// <summary>
    /// Maps the cache plan to the serialization wire shape.
    /// </summary>
    public static CachePlanDto From(CachePlan plan) => new()
    {
        Applicable = plan.Applicable,
        NotApplicableReason = plan.NotApplicableReason,
        Confidence = plan.Confidence.ToString(),
        RecommendedRetention = plan.RecommendedRetention?.ToConfigValue(),
        RecommendedPruningTtl = plan.RecommendedPruningTtl,
        KeepWarmSupported = plan.KeepWarmSupported,
        KeepWarmInterval = plan.KeepWarmInterval,
        Rationale = plan.Rationale,
        SampleRecords = plan.SampleRecords,
        GapCount = plan.GapCount,
        GapFracWithin5m = plan.GapFracWithin5m,
        GapFracWithin60m = plan.GapFracWithin60m,
        AvgPromptTokens = plan.AvgPromptTokens,
        CostShortUsdPerTurn = plan.CostShortUsdPerTurn,
        CostLongUsdPerTurn = plan.CostLongUsdPerTurn,
        KeepWarmSavingsUsd = plan.KeepWarmSavingsUsd,
        KeepWarmBeatCostUsd = plan.KeepWarmBeatCostUsd,
        ComputedAtUtc = plan.ComputedAtUtc,
    };
}

/// <summary>
/// One operator retention-override row. Scope, Target and Value are copied as-is
/// from the underlying override.
/// </summary>
public sealed record OperatorRetentionOverrideDto
{
    public required string Scope { get; init; }
    public required string Target { get; init; }
    public required string Value { get; init; }

    /// <summary>
    /// No validation or normalisation here, so any spelling stored on the override reaches the UI
    /// unchanged.
    /// </summary>
    public static OperatorRetentionOverrideDto From(OperatorRetentionOverride o) => new()
    {
        Scope = o.Scope,
        Target = o.Target,
        Value = o.Value,
    };
}

/// <summary>
/// One prompt-cache adjustment-audit entry. OldValue / NewValue are null when the
/// underlying audit row did not carry the field.
/// </summary>
public sealed record PromptCacheAdjustmentDto
{
    public required DateTimeOffset At { get; init; }
    public required string AgentId { get; init; }
    public required string Path { get; init; }
    /// <summary>
    /// Null means the audit row carried no value, not an empty string; an added or removed setting
    /// may have only one side.
    /// </summary>
    public string? OldValue { get; init; }
    public string? NewValue { get; init; }
    public required string Reason { get; init; }

    public static PromptCacheAdjustmentDto From(PromptCacheAdjustment a) => new()
    {
        At = a.At,
        AgentId = a.AgentId,
        Path = a.Path,
        OldValue = a.OldValue,
        NewValue = a.NewValue,
        Reason = a.Reason,
    };
}
