namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>A requested switch of the gateway's network mode, awaiting the supervisor.</summary>
public sealed record PendingNetworkModeChange(
    string ChangeId,
    GatewayNetworkMode Mode,
    int PublicPort,
    DateTimeOffset RequestedUtc);
