namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Outcomes of a firewall helper run. Denied and Failed are separate outcomes.
/// </summary>
public enum FirewallHelperStatus
{
    Succeeded,
    NotRequired,
    NoFirewallDetected,
    Denied,
    Failed,
}
