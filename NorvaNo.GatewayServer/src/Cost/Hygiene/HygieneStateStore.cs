namespace NorvaNo.GatewayServer.Cost.Hygiene;

/// <summary>The last verified context-hygiene state, kept in memory for the savings report.</summary>
public sealed class HygieneStateStore
{
    private HygieneStateSnapshot _snapshot = new(null, false, null);

    public HygieneStateSnapshot Snapshot() => Volatile.Read(ref _snapshot);
}
