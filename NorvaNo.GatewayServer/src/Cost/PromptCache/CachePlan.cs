/*
 * An immutable record whose required members (Applicable, Confidence, Rationale, ComputedAtUtc)
 * must be set by whoever builds it; every other figure defaults to null, zero or false when left
 * out.
 */
namespace NorvaNo.GatewayServer.Cost.PromptCache;

/// <summary>A prompt-cache retention recommendation and the figures it rests on.</summary>
public sealed record CachePlan
{
    public required bool Applicable { get; init; }
    public string? NotApplicableReason { get; init; }
    public required CachePlanConfidence Confidence { get; init; }
    public CacheRetentionTier? RecommendedRetention { get; init; }
    public string? RecommendedPruningTtl { get; init; }
    public bool KeepWarmSupported { get; init; }
    public string? KeepWarmInterval { get; init; }
    public required string Rationale { get; init; }
    public int SampleRecords { get; init; }
    public int GapCount { get; init; }
    public double GapFracWithin5m { get; init; }
    public double GapFracWithin60m { get; init; }
    public long AvgPromptTokens { get; init; }
    /// <summary>
    /// These four dollar figures are nullable, so a figure that was not worked out stays distinct
    /// from zero dollars.
    /// </summary>
    public decimal? CostShortUsdPerTurn { get; init; }
    public decimal? CostLongUsdPerTurn { get; init; }
    public decimal? KeepWarmSavingsUsd { get; init; }
    public decimal? KeepWarmBeatCostUsd { get; init; }
    public required DateTimeOffset ComputedAtUtc { get; init; }
}
