namespace NorvaNo.Core;

/// <summary>Boot-time verdict for one agent runtime.</summary>
public enum AgentBootOutcome
{
    Healthy,
    Unhealthy,
}
