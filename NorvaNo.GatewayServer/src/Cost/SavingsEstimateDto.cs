/*
 * Copies a SavingsEstimate into a flat record for output, turning its confidence enum into a
 * string label.
 */
using NorvaNo.GatewayServer.Cost.Savings;

namespace NorvaNo.GatewayServer.Cost;

public sealed record SavingsEstimateDto
{
    public required string Key { get; init; }

    public required string DisplayName { get; init; }

    public bool Active { get; init; }

    public required string Confidence { get; init; }

    public decimal? SavedUsd { get; init; }

    public required string Methodology { get; init; }

    public string? ActivationHint { get; init; }

    /// <summary>
    /// Fields copy one to one except Confidence: Measured maps to "measured", and every other
    /// SavingsConfidence value, including any added later, maps to "modeled".
    /// </summary>
    public static SavingsEstimateDto From(SavingsEstimate estimate) => new()
    {
        Key             = estimate.Key,
        DisplayName     = estimate.DisplayName,
        Active          = estimate.Active,
        Confidence      = estimate.Confidence is SavingsConfidence.Measured ? "measured" : "modeled",
        SavedUsd        = estimate.SavedUsd,
        Methodology     = estimate.Methodology,
        ActivationHint  = estimate.ActivationHint
    };
}
