namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>The outcome of a Server Mode firewall change.</summary>
public sealed record FirewallHelperResult(FirewallHelperStatus Status, string? Detail)
{
    /// <summary>
    /// The port is reachable: the rule was added, no rule is needed on this OS, or no firewall
    /// is active to block it.
    /// </summary>
    public bool AllowsServerMode => Status is FirewallHelperStatus.Succeeded
        or FirewallHelperStatus.NotRequired
        or FirewallHelperStatus.NoFirewallDetected;
}
