namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>How a role key change takes effect in the running agent.</summary>
public enum ReloadTier
{
    Hot,
    Live,
}
