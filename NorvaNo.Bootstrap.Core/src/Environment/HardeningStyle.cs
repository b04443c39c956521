namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>How a hardening rule acts on the config.</summary>
public enum HardeningStyle
{
    EnforceValue,
    Floor,
    DriftWatch,
    Recommend,
}
