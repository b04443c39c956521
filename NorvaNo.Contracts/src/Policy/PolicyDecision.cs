/*
 * Immutable policy result. Only Outcome and CorrelationId must be set when it is created.
 */
namespace NorvaNo.Contracts.Policy;

public sealed record PolicyDecision
{
    public required PolicyOutcome Outcome { get; init; }
    public required string CorrelationId { get; init; }
    public RiskLevel RiskLevel { get; init; } = RiskLevel.Low;
    /// <summary>
    /// Defaults to an empty collection rather than null when the initializer leaves it out.
    /// </summary>
    public IReadOnlyList<string> ReasonCodes { get; init; } = [];
    public string? DenialReason { get; init; }
    public IReadOnlyList<string>? ScopedPaths { get; init; }
    public IReadOnlyList<string>? ScopedDomains { get; init; }
}
