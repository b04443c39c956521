namespace NorvaNo.GatewayServer.Cost.Savings;

/// <summary>What <see cref="SavingsCalculator"/> found: the totals by confidence and each line.</summary>
public sealed record SavingsReport(decimal MeasuredTotalUsd, decimal ModeledTotalUsd, IReadOnlyList<SavingsEstimate> Estimates);
