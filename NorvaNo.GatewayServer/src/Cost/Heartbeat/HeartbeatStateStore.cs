namespace NorvaNo.GatewayServer.Cost.Heartbeat;

/// <summary>The last verified heartbeat-collapse state, kept in memory for the savings report.</summary>
public sealed class HeartbeatStateStore
{
    private HeartbeatStateSnapshot _snapshot = new(null, false, null);

    public HeartbeatStateSnapshot Snapshot() => Volatile.Read(ref _snapshot);
}
