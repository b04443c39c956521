namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>How one elevated firewall command ended.</summary>
public sealed record FirewallCommandOutcome(bool ElevationDeclined, int ExitCode, string? StdErrTail);
