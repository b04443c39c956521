/*
 * Immutable report line; Key, DisplayName and Methodology are required, SavedUsd stays null unless
 * set, and Confidence defaults to Measured.
 */
namespace NorvaNo.GatewayServer.Cost.Savings;

/// <summary>One line of the savings report.</summary>
public sealed record SavingsEstimate
{
    public required string Key { get; init; }
    public required string DisplayName { get; init; }
    public bool Active { get; init; }
    public SavingsConfidence Confidence { get; init; }
    public decimal? SavedUsd { get; init; }
    public required string Methodology { get; init; }
    public string? ActivationHint { get; init; }
}
