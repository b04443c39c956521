namespace NorvaNo.GatewayServer.Configuration;

/// <summary>How aggressively the failover tuning shortens cooldowns and retries.</summary>
public enum FailoverProfile
{
    Conservative,
    Medium,
    Aggressive,
    DisableFailoverMgmt,
}
