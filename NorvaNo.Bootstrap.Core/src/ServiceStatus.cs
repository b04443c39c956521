namespace NorvaNo.Bootstrap.Core;

/// <summary>Lifecycle state of one service the orchestrator runs.</summary>
public enum ServiceStatus
{
    Starting,
    Running,
    Healthy,
    Unhealthy,
    Stopping,
    Stopped,
    Failed,
}
