using System.Collections.Generic;

namespace NorvaNo.GatewayServer.Cost;

/// <summary>
/// Report for one period; keep Measured and Modeled apart so clients never add them together.
/// </summary>
public sealed record CostSavingsDto
{
    public required string Period { get; init; }

    /// <summary>
    /// Null when cost could not be priced, so EstimatedUnoptimizedUsd is then null too, e.g. actual
    /// 4.00 plus modeled 1.50 gives 5.50.
    /// </summary>
    public decimal? ActualCostUsd { get; init; }

    /// <summary>Sum of Measured estimator savings.</summary>
    public decimal MeasuredSavingsUsd { get; init; }

    /// <summary>Sum of Modeled estimator savings (includes hypothetical-only
    /// estimators). Counting this on top of Measured double-counts savings
    /// when features overlap — see the ledger.</summary>
    public decimal ModeledSavingsUsd { get; init; }

    /// <summary>actual + ModeledSavingsUsd; the best-case naive bill. The
    /// client computes its own "savings %" from actual vs this, since
    /// unit formatting is client-side.</summary>
    public decimal? EstimatedUnoptimizedUsd { get; init; }

    public required IReadOnlyDictionary<string, string> BaselineModels { get; init; }

    public required IReadOnlyList<SavingsEstimateDto> Estimators { get; init; }
}
