namespace NorvaNo.Contracts.Cost;

/// <summary>
/// How eagerly model routing steps down to cheaper tiers.
/// </summary>
public enum TierRoutingProfile
{
    Conservative,
    Balanced,
    Aggressive,
}
