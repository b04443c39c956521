namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>How a network-mode change was applied: the firewall step and the gateway restart.</summary>
public sealed record NetworkModeApplyResult(
    string ChangeId,
    GatewayNetworkMode Mode,
    int PublicPort,
    string FirewallStatus,
    string? FirewallDetail,
    string RestartStatus,
    string Message,
    DateTimeOffset CompletedUtc);
