namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>How the failover chain is ordered.</summary>
public enum ChainOrderingMode
{
    AsConfigured,
}
