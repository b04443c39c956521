namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>The gateway's network mode and the port it listens on in that mode.</summary>
public sealed record NetworkModeRecord(GatewayNetworkMode Mode, int PublicPort);
