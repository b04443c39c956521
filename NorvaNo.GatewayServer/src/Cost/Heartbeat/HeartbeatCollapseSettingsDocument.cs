namespace NorvaNo.GatewayServer.Cost.Heartbeat;

/// <summary>The on-disk shape of <c>heartbeat-collapse.json</c>.</summary>
public sealed record HeartbeatCollapseSettingsDocument
{
    /// <summary>The operator assigned the sub-agent role himself, so no overlay manages it.</summary>
    public bool SubagentsUserOwned { get; init; }
    public bool KillSwitchEngaged { get; init; }
    public bool EnableHeartbeatCollapse { get; init; }
    public bool EnableCheapInvisibleWork { get; init; }
    public bool UseLocalFastPathForInvisibleWork { get; init; }
    public HeartbeatLocalFastPathSlots LocalFastPathSlots { get; init; } = new();
    public DateTimeOffset UpdatedAt { get; init; }
}
