namespace NorvaNo.GatewayServer.Persistence;

/// <summary>
/// The step an execution lifecycle has reached; stored as a string (ExecutionLifecycles.State).
/// </summary>
public enum ExecutionLifecycleState
{
    CapabilityMinted
}
